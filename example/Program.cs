/*
 * Runs the updater library from the command line. With exactly five arguments starting with
 * "publish", it copies a source folder into SERVER_DIR/RELEASE_TYPE/VERSION, writes an Update.xml
 * with each file's relative name and hash, and appends the version to the server's Manifest.xml.
 * Otherwise it sets up the UpdateManager singleton: it subscribes console handlers to its events
 * and runs a check or install, using the Mac path when the command starts with "mac". It prints
 * the result and returns 0, or 1 on an Error status.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Dratavo.UpdaterCore.Example
{
	/// <summary>
	/// Calls the library the way a client does: publishes a folder for the update server, checks and installs.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			// Only "publish" with exactly five arguments takes this branch. A "publish" with four
			// arguments passes the usage check below and ends at the switch's unknown-command
			// case.
			if (args.Length == 5 && args[0] == "publish")
			{
				Publish(args[1], args[2], args[3], ParseReleaseType(args[4]));
				return 0;
			}
			// Mac commands need a fifth argument, APP_PATH. Every other command needs at least
			// four arguments.
			if (args.Length < 4 || (args[0].StartsWith("mac") && args.Length < 5))
			{
				Console.Error.WriteLine("usage: publish SOURCE_DIR SERVER_DIR VERSION RELEASE_TYPE");
				Console.Error.WriteLine("       check|install HOST PREFERRED INSTALLED");
				Console.Error.WriteLine("       maccheck|macinstall HOST PREFERRED INSTALLED APP_PATH");
				return 2;
			}

			UpdateManager manager = UpdateManager.Instance;
			Uri[] hosts = { new Uri(args[1]) };
			ReleaseTypes preferred = ParseReleaseType(args[2]);
			ReleaseTypes installed = ParseReleaseType(args[3]);
			// "check" and "maccheck" both end in "check", so they only report. "install" and
			// "macinstall" set this to false.
			bool checkOnly = args[0].EndsWith("check");

			manager.UpdateAvailable += (sender, e) => Console.WriteLine("UpdateAvailable: NeedsUpdate={0} Version={1}", e.NeedsUpdate, e.Update == null ? "-" : e.Update.CurrentVersion);
			manager.UpdateComplete += (sender, e) => Console.WriteLine("UpdateComplete: IsComplete={0} Error={1}", e.IsComplete, e.Error == null ? "-" : e.Error.Message);
			// Progress is printed only for installs, and only for the two properties that carry
			// step and message text.
			if (!checkOnly)
			{
				manager.PropertyChanged += (sender, e) =>
				{
					if (e.PropertyName == "UpdateStep" || e.PropertyName == "UpdateMessage")
						Console.WriteLine("{0}: {1}", e.PropertyName, e.PropertyName == "UpdateStep" ? manager.UpdateStep : manager.UpdateMessage);
				};
			}

			UpdateCheckResult result;
			switch (args[0])
			{
				case "check":
				case "install":
					result = manager.CheckForUpdates(hosts, preferred, installed, checkOnly, true);
					break;
				case "maccheck":
				case "macinstall":
					// ExecutablePath is set before the version is read and the Mac check runs, so
					// both use the given app bundle.
					manager.ExecutablePath = args[4];
					Console.WriteLine("Installed version: " + manager.GetApplicationVersion(args[4]));
					result = manager.MacCheckForUpdates(hosts, preferred, installed, checkOnly, true);
					break;
				default:
					Console.Error.WriteLine("unknown command: " + args[0]);
					return 2;
			}
			// Version may be null, for example when there is no update or the check fails, so "-"
			// is printed instead.
			Console.WriteLine("Result: {0} Version={1}", result.Status, result.Version == null ? "-" : result.Version.VersionString);

			// the client patches the updater before it hands over to it
			if (args[0] == "check" && result.Status == UpdateCheckStatus.UpdateAvailable)
				Console.WriteLine("PatchUpdater: " + manager.PatchUpdater(hosts, result.Update));
			// NoUpdate and UpdateAvailable both give exit code 0. Usage errors return 2 above.
			return result.Status == UpdateCheckStatus.Error ? 1 : 0;
		}

		private static ReleaseTypes ParseReleaseType(string name)
		{
			// Matching ignores case, so "beta" parses as Beta. A name that is not in the enum
			// makes Enum.Parse throw.
			return (ReleaseTypes)Enum.Parse(typeof(ReleaseTypes), name, true);
		}

		private static void Publish(string sourceDir, string serverDir, string version, ReleaseTypes releaseType)
		{
			// This follows the server layout, for example SERVER_DIR/Beta/1.0.1.0.
			string deploy = Path.Combine(serverDir, releaseType.ToString(), version);
			Directory.CreateDirectory(deploy);
			// A single trailing separator is forced so that the Substring below drops it. With
			// source "/src/", the file "/src/sub/a.txt" gets the name "sub/a.txt".
			string source = new DirectoryInfo(sourceDir).FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

			AppUpdate update = new AppUpdate { CurrentVersion = version, ReleaseType = releaseType, MainExectuable = "Dratavo.exe" };
			foreach (FileInfo file in new DirectoryInfo(source).GetFiles("*", SearchOption.AllDirectories))
			{
				string name = file.FullName.Substring(source.Length);
				// The hash is taken from the original file, not from the copy written to the
				// deploy folder.
				string hash = FileHelper.GetFileHash(file.FullName);
				update.Files.Add(new AppUpdateFile { Name = name, Hash = hash });
				FileHelper.CopyFile(file, deploy, name);
				Console.WriteLine("{0} {1}", hash, name);
			}
			update.Serialize(Path.Combine(deploy, "Update.xml"));

			string manifestPath = Path.Combine(serverDir, "Manifest.xml");
			// An existing manifest is read and extended, so versions from earlier publish runs are
			// kept alongside the new one.
			AppManifest manifest = File.Exists(manifestPath)
				? AppManifest.Deserialize(File.ReadAllBytes(manifestPath))
				: new AppManifest { ExecutableFilename = "Dratavo.exe", Versions = new List<AppVersion>() };
			manifest.Versions.Add(new AppVersion { VersionString = version, ReleaseType = releaseType });
			manifest.Serialize(manifestPath);
			Console.WriteLine("Published {0} {1} to {2}", releaseType, version, deploy);
		}
	}
}
