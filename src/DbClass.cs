/*
 * Lists the databases on a SQL Server instance and drops the ones a user picks. GetDatabaseNames
 * flags each database as healthy or not from its DATABASEPROPERTY values and drops healthy ones
 * that IsLorlarexDb rejects. It then adds a check column and a status image and returns a view,
 * optionally filtered to flagged rows. deleteDB first ends every session in a database through
 * getSessions and murder, then runs DROP DATABASE. Each step opens its own connection from the
 * same connection string builder.
 */
using System; 
using System.Data; 
using System.Data.SqlClient; 
using System.Collections.Generic; 
using System.Windows.Forms;

namespace DropDB_PL 
{ 
	class DbClass 
	{    
		//Informācija par datu bāzēm    
		public static DataView GetDatabaseNames(SqlConnectionStringBuilder sb, bool corrupt)
		{
			using (SqlConnection cn = new SqlConnection(sb.ToString()))
			{
				using (SqlCommand cmd = new SqlCommand()) 
				{      
					DataTable dt = new DataTable();
					DataView dv = new DataView(dt);
				
					cn.Open();

					// ServerVersion "10.50.1600" parses to 10.50.1600, which is above 10.5 because
					// minor 50 > 5. "10.00.1600" is below it and is rejected.
					Version ver = new Version(cn.ServerVersion);
					Version compareVersion = new Version("10.5");

					if (ver < compareVersion)
					{
						Zinojums.showZinojums("Ievadītā servera versija netiek atbalstīta, lūdzu ievadiet citu serveri ar MS SQL 2008 R2 vai jaunāku versiju.", "Datu bāzu dzēšana", Zinojums.pogas.OK, Zinojums.ikonas.Information);
						MainForm.hasServer = false;
						// The view returned here wraps a table with no columns or rows.
						// MainForm.hasServer is cleared so the caller can tell this case apart.
						return dv;
					}

					cmd.Connection = cn;
					// HasProblem is 0 only if every property is 0. A null IsShutdown, IsInRecovery
					// or IsNotRecovered counts as 0. A null in any other property fails its
					// comparison and gives 1.
					cmd.CommandText = "select name as database_name, " +
						"case when DATABASEPROPERTY(name, N'IsDetached') = 0 " +
						"and (case when DATABASEPROPERTY(name, N'IsShutdown') is null then 0 else DATABASEPROPERTY(name, N'IsShutdown') end) = 0 " +
						"and DATABASEPROPERTY(name, N'IsSuspect') = 0 " +
						"and DATABASEPROPERTY(name, N'IsOffline') =0 " +
						"and DATABASEPROPERTY(name, N'IsInLoad') = 0 " +
						"and (case when DATABASEPROPERTY(name, N'IsInRecovery') is null then 0 else DATABASEPROPERTY(name, N'IsInRecovery') end) = 0 " +
						"and (case when DATABASEPROPERTY(name, N'IsNotRecovered') is null then 0 else DATABASEPROPERTY(name, N'IsNotRecovered') end) = 0 " +
						"and DATABASEPROPERTY(name, N'IsEmergencyMode') = 0 " +
						"and DATABASEPROPERTY(name, N'IsInStandBy') = 0 " +
						"then 0 else 1 end as HasProblem " +
						"from dbo.sysdatabases";

					SqlDataAdapter da = new SqlDataAdapter(cmd);

					cmd.ExecuteNonQuery();
					da.Fill(dt);

					List<DataRow> checkRows = new List<DataRow>();

					// Rows without a problem stay only when IsLorlarexDb says so, so healthy
					// databases of other products are hidden while damaged ones are always listed.
					foreach (DataRow dr in dt.Rows)
					{
						// Column 1 is HasProblem. Rows are only collected here, because removing
						// rows from dt.Rows inside the foreach would change the collection it is
						// enumerating.
						if (Convert.ToInt32(dr[1]) == 0  && !IsLorlarexDb(dr[0].ToString(), sb))
						{
							checkRows.Add(dr);
						}
					}

					for (int i = (checkRows.Count - 1); i >= 0; i--)
					{
						dt.Rows.Remove(checkRows[i]);
					}

					// Commits the removals so the table holds only the kept rows in an unchanged
					// state.
					dt.AcceptChanges();

					// Add a check column to the table
					DataColumn myCol = new DataColumn("check", typeof(System.Boolean));
					dt.Columns.Add(myCol);

					// Add an image column to the table
					DataColumn img = new DataColumn("MyImage");
					img.DataType = Type.GetType("System.Byte[]");
					dt.Columns.Add(img);

					for (int iRow = 0; iRow < dt.Rows.Count; iRow++)
					{
						// HasProblem comes from the query as 0 or 1, so the text "0" marks a
						// healthy database.
						if (Convert.ToString(dt.Rows[iRow]["HasProblem"]) == "0") 
						{
							dt.Rows[iRow]["MyImage"] = ImageToByte(DropCorruptDb.Properties.Resources.correctA);
						}
						else
						{
							dt.Rows[iRow]["MyImage"] = ImageToByte(DropCorruptDb.Properties.Resources.errorA);
						}
					}

					if (corrupt == true)
					{
						dv.RowFilter = "HasProblem <> 0";
					}
					else 
					{
						dv.RowFilter = string.Empty;
					}

					return dv;
				} 
			} 
		}  

		public static byte[] ImageToByte(System.Drawing.Image img)
		{
			System.Drawing.ImageConverter converter = new System.Drawing.ImageConverter();
			return (byte[] )converter.ConvertTo(img, typeof(byte[]));
		} 

		private static string EscapeName(string name)
		{
			// Doubling "]" keeps the name inside one bracketed identifier, e.g. "a]b" becomes
			// "[a]]b]".
			return name == null ? null : name.Replace("]", "]]");
		}

		// Datu bāzes dzēšana
		public static void deleteDB(List<string> databases, SqlConnectionStringBuilder sb, bool corrupt)
		{
			// Error 3701 or 3702 skips that database and the rest of the list is still dropped;
			// any other number is rethrown.
			foreach (string database in databases) 
			{
				try
				{
					// DROP fails while other sessions use the database, so those sessions are
					// ended first. ClearAllPools also releases this process's idle pooled
					// connections.
					killSessions(database, sb);

					SqlConnection.ClearAllPools();

					string drop = string.Format("DROP DATABASE [{0}]", EscapeName(database));

					using (SqlConnection conn = new SqlConnection(sb.ToString()))
					using (SqlCommand cmd = new SqlCommand(drop, conn))
					{
						conn.Open();
						cmd.ExecuteNonQuery();
						conn.Close();
					}
				}
				catch (SqlException se)
				{
					if (se.Number != 3701 && se.Number != 3702)
					{
						throw;
					}
				}
			}
		}
		// Pārbauda, vai datu bāze ir LORLAREX datu bāze
		protected static bool IsLorlarexDb(string databaseName, SqlConnectionStringBuilder sb)
		{
			// LorlarexHR counts as a product database without querying it.
			if (databaseName == "LorlarexHR") { return true; }
			SqlConnection.ClearAllPools();
			// The name is escaped for brackets. The query counts objects named
			// tjdDatabasePublicData inside that database.
			string sqlSelect = String.Format("select count(*) as X from [{0}].dbo.sysobjects where name='tjdDatabasePublicData'", EscapeName(databaseName));
			using (SqlConnection conn = new SqlConnection(sb.ToString()))
			using (SqlCommand cmd = new SqlCommand(sqlSelect, conn))
			{
				SqlDataReader dr = null;
				try
				{
					conn.Open();
					dr = cmd.ExecuteReader();
					Int32 count = 0;

					while (dr.Read())
					{
						// count(*) returns a single row, so the loop reads one value.
						count = Convert.ToInt32(dr["X"].ToString());
					}

					conn.Close();

					if (count > 0) return true;
					return false;
				}
				catch (Exception)
				{
					// Any failure, such as an unreachable database, counts as not a product
					// database. A healthy row that fails this way is then removed from the list.
					return false;
				}
			}
		}

		public static void killSessions(string db, SqlConnectionStringBuilder sb) 
		{
			murder(getSessions(db, sb), sb);
		}

		public static List<string> getSessions(string db, SqlConnectionStringBuilder sb)
		{
			using (SqlConnection conn = new SqlConnection(sb.ToString()))
			{
				List<string> spids = new List<string>();

				// The name is passed as a parameter. DB_ID gives NULL for an unknown name, which
				// matches no rows, so the list comes back empty.
				SqlCommand cmd = new SqlCommand("select spid from master.dbo.sysprocesses where dbid = db_id(@db)", conn);
				cmd.Parameters.AddWithValue("@db", db ?? string.Empty);
				SqlDataReader dr = null;
				conn.Open();
				dr = cmd.ExecuteReader();

				while (dr.Read())
				{
					spids.Add(dr["spid"].ToString());
				}
				conn.Close();
				return spids;
			}
		}

		public static void murder(List<string> list, SqlConnectionStringBuilder sb) 
		{
			foreach (string spid in list) 
			{
				SqlConnection.ClearAllPools();

				// Each spid comes from the server's integer column, so the formatted text is a
				// number.
				string kill = string.Format("kill {0};", spid);

				using (SqlConnection conn = new SqlConnection(sb.ToString()))
				using (SqlCommand myCommand = new SqlCommand(kill, conn))
				{
					conn.Open();
					myCommand.ExecuteNonQuery();
					conn.Close();
				}
			}
		}
	}
}
