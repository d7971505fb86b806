using System.Collections.Generic;
using Claunia.PropertyList;

namespace Dratavo.UpdateCore
{
	/// <summary>
	/// Reads property lists (Info.plist) through plist-cil.
	/// </summary>
	public static class Plist
	{
		/// <summary>
		/// Reads a property list file and returns its root dictionary.
		/// </summary>
		public static Dictionary<string, object> readPlist(string path)
		{
			return (Dictionary<string, object>)PropertyListParser.Parse(path).ToObject();
		}
	}
}
