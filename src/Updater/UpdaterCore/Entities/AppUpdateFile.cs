using System;
using System.Xml.Serialization;

namespace Dratavo.UpdaterCore
{
	[Serializable]
	public class AppUpdateFile
	{
		/// <summary>
		/// The file name, relative to the application folder
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// The SHA-1 hash of the file, as FileHelper.GetFileHash gives it
		/// </summary>
		public string Hash { get; set; }

		[XmlIgnore()]
		public bool NeedsUpdate { get; set; }
	}
}
