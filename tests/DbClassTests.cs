/*
 * Tests DbClass against a local Python stub that serves a sample catalogue. The tests cover
 * listing all databases or only damaged ones, the status image on each row, and dropping databases
 * while a session is held. Each test starts its own stub through Server and kills it on dispose.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DropCorruptDb.Properties;
using Xunit;

namespace DropDB_PL
{
	// Runs stubs/sqlserver.py with the sample catalogue on a free port.
	class Server : IDisposable
	{
		/// <summary>
		/// Port argument 0 lets the stub choose a free port, and the constructor reads the chosen
		/// port from the stub's first output line. The working directory is four levels above the
		/// test output folder.
		/// </summary>
		Process process = Process.Start(new ProcessStartInfo("python3", "stubs/sqlserver.py stubs/databases.json 0")
		{
			WorkingDirectory = Path.Combine(AppContext.BaseDirectory, "../../../.."),
			UseShellExecute = false,
			RedirectStandardOutput = true
		});
		public readonly SqlConnectionStringBuilder Sb;

		public Server()
		{
			// "host,port" is the SqlClient form for a TCP port other than the default.
			Sb = new SqlConnectionStringBuilder { DataSource = "127.0.0.1," + process.StandardOutput.ReadLine(), UserID = "sa", Password = "x" };
		}

		public void Dispose()
		{
			process.Kill();
		}
	}

	public class DbClassTests
	{
		static string[] Names(DataView dv)
		{
			return dv.Cast<DataRowView>().Select(r => (string)r["database_name"]).ToArray();
		}

		[Fact]
		public void ListsDamagedAndOwnDatabasesWithTheirImages()
		{
			using (Server server = new Server())
			{
				DataView dv = DbClass.GetDatabaseNames(server.Sb, false);
				Assert.Equal(new[] { "LorlarexHR", "LorlarexAlgas", "BojataDB", "ArhivsDB" }, Names(dv));
				Assert.Equal(DbClass.ImageToByte(Resources.correctA), dv[0]["MyImage"]);
				Assert.Equal(DbClass.ImageToByte(Resources.errorA), dv[2]["MyImage"]);
				Assert.True(dv.Table.Columns.Contains("check"));
			}
		}

		[Fact]
		public void ListsOnlyDamagedDatabases()
		{
			using (Server server = new Server())
			{
				Assert.Equal(new[] { "BojataDB", "ArhivsDB" }, Names(DbClass.GetDatabaseNames(server.Sb, true)));
			}
		}

		[Fact]
		public void DropsTheRestAfterAMissingOneAndEndsSessions()
		{
			using (Server server = new Server())
			{
				SqlConnectionStringBuilder sb = server.Sb;
				// Pooling=false keeps this a real open session on a database that is then dropped.
				using (SqlConnection held = new SqlConnection(sb + ";Initial Catalog=BojataDB;Pooling=false"))
				{
					held.Open();
					// The first name does not exist, yet the assertion below shows both later
					// names were dropped.
					DbClass.deleteDB(new List<string> { "NavTadas", "BojataDB", "LorlarexHR" }, sb, false);
				}
				Assert.Equal(new[] { "LorlarexAlgas", "ArhivsDB" }, Names(DbClass.GetDatabaseNames(sb, false)));
			}
		}
	}
}
