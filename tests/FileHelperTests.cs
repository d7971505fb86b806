/*
 * Checks FileHelper and the entity serializers against real files. Each test instance gets its own
 * temporary folder, which Dispose deletes. One test instead uses an UpdateServer to publish a
 * version and reads Update.xml and Manifest.xml back.
 */
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace Dratavo.UpdaterCore.Tests
{
	public class FileHelperTests : System.IDisposable
	{
		/// <summary>
		/// xUnit creates a new class instance for each test, so every test starts with a fresh,
		/// empty folder.
		/// </summary>
		private readonly string _folder = UpdateServer.NewFolder();

		public void Dispose()
		{
			Directory.Delete(_folder, true);
		}

		[Fact]
		public void PublishedUpdateAndManifestReadBack()
		{
			using (UpdateServer server = new UpdateServer())
			{
				AppUpdate published = server.Publish("1.0.1.0", ReleaseTypes.Beta, "a.txt", "alpha");
				// Publish places Update.xml under ReleaseType/Version below the server root, here
				// Beta/1.0.1.0.
				AppUpdate update = AppUpdate.Deserialize(File.ReadAllBytes(Path.Combine(server.Root, "Beta", "1.0.1.0", "Update.xml")));
				AppVersion version = AppManifest.Deserialize(File.ReadAllBytes(Path.Combine(server.Root, "Manifest.xml"))).Versions.Single();

				Assert.Equal(new System.Version(1, 0, 1, 0), update.Version);
				Assert.Equal(ReleaseTypes.Beta, update.ReleaseType);
				Assert.Equal("a.txt", update.Files.Single().Name);
				Assert.Equal(published.Files[0].Hash, update.Files[0].Hash);
				Assert.Equal("1.0.1.0", version.VersionString);
				Assert.Equal(ReleaseTypes.Beta, version.ReleaseType);
			}
		}

		[Fact]
		public void CopyFileZipExtractsToTheSameFile()
		{
			string source = Path.Combine(_folder, "a.bin");
			// This writes 10000 bytes of the repeating pattern i*7 truncated to a byte.
			File.WriteAllBytes(source, Enumerable.Range(0, 10000).Select(i => (byte)(i * 7)).ToArray());
			// CopyFile is expected to write a zipped copy named a.bin.zip under "out". Extracting
			// it must restore a.bin with the same hash.
			FileHelper.CopyFile(new FileInfo(source), Path.Combine(_folder, "out"), "a.bin");
			FileHelper.ExtractFile(Path.Combine(_folder, "out", "a.bin.zip"));
			Assert.Equal(FileHelper.GetFileHash(source), FileHelper.GetFileHash(Path.Combine(_folder, "out", "a.bin")));
		}

		[Fact]
		public void ExtractFileSkipsEntriesOutsideTheArchiveFolder()
		{
			string zip = Path.Combine(_folder, "inner", "files.zip");
			Directory.CreateDirectory(Path.GetDirectoryName(zip));
			using (ZipOutputStream stream = new ZipOutputStream(File.Create(zip)))
			{
				// Both entries are empty. "../outside.txt" would resolve to _folder, one level
				// above the archive's folder "inner".
				stream.PutNextEntry(new ZipEntry("../outside.txt"));
				stream.PutNextEntry(new ZipEntry("inside.txt"));
			}
			FileHelper.ExtractFile(zip);
			Assert.False(File.Exists(Path.Combine(_folder, "outside.txt")));
			Assert.True(File.Exists(Path.Combine(_folder, "inner", "inside.txt")));
		}

		[Fact]
		public void CopyDirectoryContentsLeavesTheUpdaterBehind()
		{
			string source = Path.Combine(_folder, "source");
			Directory.CreateDirectory(Path.Combine(source, "sub"));
			// The updater executable sits at the top level, and a.txt sits in a subfolder to show
			// that subfolders are still copied.
			File.WriteAllText(Path.Combine(source, "curseclientupdater.exe"), "updater");
			File.WriteAllText(Path.Combine(source, "sub", "a.txt"), "a");
			FileHelper.CopyDirectoryContents(source, Path.Combine(_folder, "target"));
			Assert.True(File.Exists(Path.Combine(_folder, "target", "sub", "a.txt")));
			Assert.False(File.Exists(Path.Combine(_folder, "target", "curseclientupdater.exe")));
		}
	}
}
