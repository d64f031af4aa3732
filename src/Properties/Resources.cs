/*
 * Exposes two status images, each read again from an embedded PNG on every property access.
 */
using System.Drawing;

namespace DropCorruptDb.Properties
{
	// Loads the status images embedded from this folder.
	static class Resources
	{
		internal static Image correctA { get { return Load("correctA"); } }
		internal static Image errorA { get { return Load("errorA"); } }

		/// <summary>
		/// For example, "correctA" maps to the resource "DropCorruptDb.Properties.correctA.png".
		/// </summary>
		static Image Load(string name)
		{
			return Image.FromStream(typeof(Resources).Assembly.GetManifestResourceStream("DropCorruptDb.Properties." + name + ".png"));
		}
	}
}
