/*
 * Starts the program by running MainForm until the window is closed.
 */
using System;
using System.Windows.Forms;

namespace DropDB_PL
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new MainForm());
		}
	}
}
