using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

namespace Dratavo.UpdaterCore
{
	/// <summary>
	/// The temp folder and counter here are process-wide state shared by all callers.
	/// </summary>
	public static class FileHelper
	{
		/// <summary>
		/// Starts at 0, so the first value UniqueNumber hands out is 1.
		/// </summary>
		private static int _uniqueNumber = 0;

		/// <summary>
		/// Extracts every file entry into the archive's own folder, recreating subfolders and
		/// overwriting existing files. Folders come only from file paths, since directory entries
		/// are skipped.
		/// </summary>
		public static void ExtractFile(string archiveFilenameIn)
		{
			ZipFile zf = null;
			try
			{
				FileStream fs = File.OpenRead(archiveFilenameIn);

				zf = new ZipFile(fs);
				string extractFolder = Path.GetDirectoryName(archiveFilenameIn);
				// The root is made absolute and given a trailing separator so the prefix test
				// below cannot match a sibling. For example, "C:\app2\x" must not pass for root
				// "C:\app".
				string extractRoot = Path.GetFullPath(string.IsNullOrEmpty(extractFolder) ? "." : extractFolder);
				if (!extractRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
					extractRoot += Path.DirectorySeparatorChar;
				foreach (ZipEntry zipEntry in zf)
				{
					if (!zipEntry.IsFile)
					{
						continue;           // Ignore directories
					}
					string entryFileName = zipEntry.Name;

					string filePath = Path.Combine(Path.GetDirectoryName(archiveFilenameIn), entryFileName);
					// Resolving ".." before the prefix test is what stops an entry like "../x.dll"
					// from counting as inside the root.
					string fullFilePath = Path.GetFullPath(string.IsNullOrEmpty(filePath) ? "." : filePath);
					if (!fullFilePath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
					{
						continue;           // Ignore entries outside the archive's folder
					}

					byte[] buffer = new byte[4096];     // 4K is optimum
					Stream zipStream = zf.GetInputStream(zipEntry);

					string fullZipToPath = Path.GetDirectoryName(filePath);
					if (fullZipToPath.Length > 0)
						Directory.CreateDirectory(fullZipToPath);

					using (FileStream streamWriter = File.Create(filePath))
					{
						StreamUtils.Copy(zipStream, streamWriter, buffer);
					}
				}
			}
			finally
			{
				if (zf != null)
				{
					// Taking ownership just before Close makes it close fs too, which has no using
					// block of its own.
					zf.IsStreamOwner = true; // Makes close also shut the underlying stream
					zf.Close(); // Ensure we release resources
				}
			}
		}

		private static string _tempPath = null;

		/// <summary>
		/// Compresses a file into a zip archive at a new location
		/// </summary>
		/// <param name="file"></param>
		/// <param name="destination"></param>
		/// <param name="filename"></param>
		public static void CopyFile(FileInfo file, string destination, string filename)
		{
			// Despite its name, CopyFile writes a one-entry zip named filename + ".zip", replacing
			// any existing archive. The entry keeps only the base name and last write time.
			string zipFilePath = Path.Combine(destination, filename + ".zip");
			string directory = Path.GetDirectoryName(zipFilePath);
			if (!Directory.Exists(directory))
				Directory.CreateDirectory(directory);

			FileStream fileStream = File.Create(zipFilePath);
			ZipOutputStream os = new ZipOutputStream(fileStream);

			// Deflate level on SharpZipLib's 0 to 9 scale.
			os.SetLevel(4);

			string fileName = Path.GetFileName(file.FullName);
			fileName = ZipEntry.CleanName(fileName);
			ZipEntry entry = new ZipEntry(fileName);
			entry.DateTime = file.LastWriteTime;
			entry.Size = file.Length;

			os.PutNextEntry(entry);

			// Read the file in to the compressed stream
			byte[] buffer = new byte[4096];
			using (FileStream streamReader = File.OpenRead(file.FullName))
			{
				StreamUtils.Copy(streamReader, os, buffer);
			}
			os.CloseEntry();
			// Closing writes the zip's central directory and, with ownership set, also closes
			// fileStream.
			os.IsStreamOwner = true;
			os.Close();
		}


		/// <summary>
		/// Gets the next temp file, given the file extension.
		/// </summary>
		/// <returns></returns>
		public static string GetNextTempfile(string fileExtension)
		{
			// The extension is appended directly, so it must include its dot. In a fresh process,
			// TempPath takes 1 and this call takes 2, giving ".../1/2.zip".
			string path = Path.Combine(TempPath, UniqueNumber.ToString()) + fileExtension;

			return path;
		}


		/// <summary>
		/// Gets the Temporary Path for updating/checking for updates.
		/// </summary>
		public static string TempPath
		{
			get
			{
				// Cached for the process lifetime and recreated if it was deleted. Its folder name
				// takes one value from UniqueNumber.
				if (_tempPath != null)
				{
					if (!Directory.Exists(_tempPath))
						Directory.CreateDirectory(_tempPath);
				}
				else
				{
					string basePath = Path.GetTempPath();
					basePath = Path.Combine(basePath, "Dratavo Client");

					basePath = Path.Combine(basePath, UniqueNumber.ToString());

					if (!Directory.Exists(basePath))
						Directory.CreateDirectory(basePath);

					_tempPath = basePath;
				}
				return _tempPath;
			}
		}
		/// <summary>
		/// Gets the unique number.
		/// </summary>
		/// <value>The unique number.</value>
		public static int UniqueNumber
		{
			get
			{
				// Every read advances the counter. Interlocked keeps values unique across threads
				// and wraps to negative after int.MaxValue.
				return Interlocked.Increment(ref _uniqueNumber);
			}
		}

		/// <summary>
		/// Determines whether the specified file is locked.
		/// </summary>
		/// <param name="file">The file.</param>
		/// <returns>
		/// 	<c>true</c> if the specified file is locked; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsFileLocked(this FileInfo file)
		{
			FileStream stream = null;

			try
			{
				// Any IOException counts as locked, including a missing file. Other exceptions,
				// such as UnauthorizedAccessException, propagate.
				stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
			}
			catch (IOException)
			{
				//the file is unavailable because it is:
				//still being written to
				//or being processed by another thread
				//or does not exist (has already been processed)
				return true;
			}
			finally
			{
				if (stream != null)
					stream.Close();
			}

			//file is not locked
			return false;
		}

		/// <summary>
		/// Copies the directory contents.
		/// </summary>
		/// <param name="sourceDirName">Name of the source dir.</param>
		/// <param name="destDirName">Name of the dest dir.</param>
		public static void CopyDirectoryContents(string sourceDirName, string destDirName)
		{
			// Get the subdirectories for the specified directory.
			DirectoryInfo dir = new DirectoryInfo(sourceDirName);
			DirectoryInfo[] dirs = dir.GetDirectories();

			if (!dir.Exists)
			{
				throw new DirectoryNotFoundException(
					"Source directory does not exist or could not be found: "
					+ sourceDirName);
			}


			// If the destination directory doesn't exist, create it. 
			if (!Directory.Exists(destDirName))
			{
				Directory.CreateDirectory(destDirName);
			}

			// Get the files in the directory and copy them to the new location.
			FileInfo[] files = dir.GetFiles();
			foreach (FileInfo file in files)
            {
				// Reported once per file before the skip check, so a skipped file still advances
				// progress.
				UpdateManager.Instance.IncrementProgress(3, "Copying files...");
                //we don't copy the updater for the simple reason that the file is still running
                if (file.Name.ToLowerInvariant() == "curseclientupdater.exe")
                    continue;

				string temppath = Path.Combine(destDirName, file.Name);
				// Existing files at the destination are overwritten.
				file.CopyTo(temppath, true);
			}

			// The recursion applies the same skip rule in every subfolder, not only the top level.
			foreach (DirectoryInfo subdir in dirs)
			{
				string temppath = Path.Combine(destDirName, subdir.Name);
				CopyDirectoryContents(subdir.FullName, temppath); //Keep recursing, man.
			}
		}

		/// <summary>
		/// Gets the file hash.
		/// </summary>
		/// <param name="file">The file.</param>
		/// <returns></returns>
		public static string GetFileHash(string file)
		{
			// FileShare.ReadWrite allows hashing while another process holds the file open for
			// writing.
			using (FileStream fs = System.IO.File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				using (BufferedStream bs = new BufferedStream(fs))
				{
					using (System.Security.Cryptography.SHA1Managed sha1 = new System.Security.Cryptography.SHA1Managed())
					{
						byte[] hash = sha1.ComputeHash(bs);
						// A SHA-1 hash is 20 bytes, formatted as 40 uppercase hex characters.
						StringBuilder formatted = new StringBuilder(2 * hash.Length);
						foreach (byte b in hash)
						{
							formatted.AppendFormat("{0:X2}", b);
						}

						return formatted.ToString();
					}
				}
			}
		}
	}
}
