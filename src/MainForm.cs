/*
 * Builds a window that lists the databases on a SQL Server and drops the ones the user ticks.
 * ShowDatabases passes the typed connection settings and the filter checkbox to
 * DbClass.GetDatabaseNames and binds the result to the grid. DeleteDatabases gathers the ticked
 * names, hands them with the same settings to DbClass.deleteDB, then reloads the grid.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace DropDB_PL
{
	class MainForm : Form
	{
		public static bool hasServer;

		TextBox server = new TextBox();
		TextBox user = new TextBox();
		TextBox password = new TextBox { UseSystemPasswordChar = true };
		CheckBox corrupt = new CheckBox { Text = "Tikai bojātās datu bāzes", AutoSize = true };
		/// <summary>
		/// Starts disabled, and only ShowDatabases enables it, so a delete cannot be run before the
		/// first listing.
		/// </summary>
		Button delete = new Button { Text = "Dzēst", Enabled = false };
		DataGridView grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false };

		public MainForm()
		{
			Text = "Datu bāzu dzēšana";
			Width = 900;
			Button show = new Button { Text = "Rādīt" };
			show.Click += ShowDatabases;
			delete.Click += DeleteDatabases;
			FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
			top.Controls.AddRange(new Control[] { Caption("Serveris:"), server, Caption("Lietotājs:"), user, Caption("Parole:"), password, corrupt, show, delete });
			Controls.Add(grid);
			Controls.Add(top);
		}

		static Label Caption(string text)
		{
			return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left };
		}

		/// <summary>
		/// Reads the text boxes on every call, so a delete uses whatever is typed at that moment,
		/// not the values behind the last listing.
		/// </summary>
		SqlConnectionStringBuilder Builder()
		{
			SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder();
			sb.DataSource = server.Text;
			sb.UserID = user.Text;
			sb.Password = password.Text;
			return sb;
		}

		void ShowDatabases(object sender, EventArgs e)
		{
			hasServer = true;
			grid.DataSource = DbClass.GetDatabaseNames(Builder(), corrupt.Checked);
			// Mono makes no column for byte[] data, so the status image column is added by hand.
			if (!grid.Columns.Contains("MyImage"))
			{
				grid.Columns.Add(new DataGridViewImageColumn { Name = "MyImage", DataPropertyName = "MyImage" });
			}
			grid.Columns["MyImage"].DisplayIndex = grid.Columns.Count - 1;
			foreach (DataGridViewColumn col in grid.Columns)
			{
				// Leaves only the "check" column editable, so users can tick rows but not alter
				// names or images.
				col.ReadOnly = col.Name != "check";
			}
			delete.Enabled = hasServer;
		}

		void DeleteDatabases(object sender, EventArgs e)
		{
			List<string> list = new List<string>();
			// Commits a tick that is still being edited, which would otherwise not yet be in the
			// cell value.
			grid.EndEdit();
			foreach (DataGridViewRow row in grid.Rows)
			{
				// Equals(object, object) is false for an empty or null cell, so only rows ticked
				// true are collected.
				if (Equals(row.Cells["check"].Value, true))
				{
					list.Add(row.Cells["database_name"].Value.ToString());
				}
			}
			DbClass.deleteDB(list, Builder(), corrupt.Checked);
			ShowDatabases(sender, e);
		}
	}
}
