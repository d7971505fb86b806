/*
 * Describes one application update (version string, release type, main executable and file list)
 * and round-trips it through XML. The two folder paths are runtime-only and never serialized.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;

namespace Dratavo.UpdaterCore
{
	[Serializable]
	public class AppUpdate
	{
		/// <summary>
		/// Starts Files empty so entries can be added without a null check.
		/// </summary>
		public AppUpdate()
		{
			Files = new List<AppUpdateFile>();
		}

		/// <summary>
		/// The version of the Appilcation
		/// </summary>
		[XmlElement("Version")]
		public string CurrentVersion { get; set; }

		public ReleaseTypes ReleaseType { get; set; }

		public string MainExectuable { get; set; }

		/// <summary>
		/// Each entry becomes a File element nested in a Files element.
		/// </summary>
		[XmlArray("Files")]
		[XmlArrayItem("File")]
		public List<AppUpdateFile> Files { get; set; }

		/// <summary>
		/// Get-only, so XmlSerializer leaves it out of the XML. It parses on each read: "1.2" gives
		/// 1.2, null gives null, and text like "1" or "abc" throws.
		/// </summary>
		public Version Version
		{
			get
			{
				if (CurrentVersion == null)
					return null;

				return new Version(CurrentVersion);
			}
		}

		[XmlIgnore()]
		public string DeployFolder { get; set; }

		[XmlIgnore()]
		public string SourceFolder { get; set; }

		public void Serialize(string output)
		{
			XmlSerializer ser = new XmlSerializer(typeof(AppUpdate));
			TextWriter writer = new StreamWriter(output);
			ser.Serialize(writer, this);
			writer.Close();
		}

		public static AppUpdate Deserialize(byte[] data)
		{
			AppUpdate update = null;
			XmlSerializer ser = new XmlSerializer(typeof(AppUpdate));

			MemoryStream stream = new MemoryStream(data);
			update = (AppUpdate)ser.Deserialize(stream);
			stream.Close();

			return update;

		}
	}
}
