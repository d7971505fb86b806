/*
 * Holds an XML manifest naming an executable and its list of versions. It is read from a byte
 * array and written to a file path, both through XmlSerializer.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;

namespace Dratavo.UpdaterCore
{
	[Serializable]
	public class AppManifest
	{

		[XmlElement("ExecutableFilename")]
		public string ExecutableFilename { get; set; }

		/// <summary>
		/// No XmlArrayItem is given, so each entry is written as an AppVersion element nested
		/// inside Versions.
		/// </summary>
		[XmlArray("Versions")]
		public List<AppVersion> Versions { get; set; }

		public static AppManifest Deserialize(byte[] data)
		{
			AppManifest appManifest = null;
			XmlSerializer serializer = new XmlSerializer(typeof(AppManifest));
			using (MemoryStream ms = new MemoryStream(data))
			{
				appManifest = (AppManifest)serializer.Deserialize(ms);
			}
			return appManifest;
		}

		public void Serialize(string filePath)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(AppManifest));
			using (StreamWriter writer = new StreamWriter(filePath))
			{
				serializer.Serialize(writer, this);
			}
		}
	}
}
