/*
 * Pairs a version string with its release type for a manifest's Versions list.
 */
using System;
using System.Xml.Serialization;

namespace Dratavo.UpdaterCore
{
	[Serializable]
	public class AppVersion
	{
		/// <summary>
		/// The version of the Appilcation
		/// </summary>
		[XmlElement("Version")]
		public string VersionString { get; set; }

		public Version Version
		{
			get
			{
				// Parses on every read and throws for null or text like "2"; "2.1" works.
				return new Version(this.VersionString);
			}
		}

		[XmlElement("ReleaseType")]
		public ReleaseTypes ReleaseType { get; set; }
	}
}
