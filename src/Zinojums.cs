/*
 * Shows a message box. Each enum has a single member whose number is taken from a
 * MessageBoxButtons or MessageBoxIcon value, so callers can only pick OK and the information icon.
 */
using System.Windows.Forms;

namespace DropDB_PL
{
	// Paziņojumu logs
	class Zinojums
	{
		public enum pogas { OK = (int)MessageBoxButtons.OK }
		public enum ikonas { Information = (int)MessageBoxIcon.Information }

		public static void showZinojums(string text, string caption, pogas poga, ikonas ikona)
		{
			MessageBox.Show(text, caption, (MessageBoxButtons)poga, (MessageBoxIcon)ikona);
		}
	}
}
