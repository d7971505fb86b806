/*
 * Drives the UpdateManager singleton against a local UpdateServer holding published versions. Each
 * test gets a fresh server, which Dispose shuts down. Parallel runs are disabled because every
 * test shares the singleton and its AppDirectory. Check runs a check or install, and Completed
 * captures the UpdateComplete arguments raised during one call. The tests then assert on statuses,
 * event arguments and the resulting files.
 */
using System;
using System.IO;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

// UpdateManager is a singleton over one folder
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dratavo.UpdaterCore.Tests
{
	public class UpdateManagerTests : IDisposable
	{
		/// <summary>
		/// The instance is static because the manager is a singleton. Any handler a test adds is
		/// removed again in a finally block so it does not leak into later tests.
		/// </summary>
		private static readonly UpdateManager Manager = UpdateManager.Instance;
		private readonly UpdateServer _server = new UpdateServer();

		public void Dispose()
		{
			_server.Dispose();
		}

		private UpdateCheckResult Check(ReleaseTypes preferred, ReleaseTypes installed, bool checkOnly = true)
		{
			return Manager.CheckForUpdates(new[] { _server.Host }, preferred, installed, checkOnly, true);
		}

		/// <summary>
		/// The handler is attached only while the call runs, so it captures only that call's
		/// completion. The result is null if the event is not raised.
		/// </summary>
		private static UpdateCompleteEventArgs Completed(Action call)
		{
			UpdateCompleteEventArgs completed = null;
			EventHandler<UpdateCompleteEventArgs> handler = (sender, e) => completed = e;
			Manager.UpdateComplete += handler;
			try
			{
				call();
			}
			finally
			{
				Manager.UpdateComplete -= handler;
			}
			return completed;
		}

		/// <summary>
		/// Only top-level files are deleted, and subfolders are kept. The shared folder then starts
		/// without files left by earlier tests.
		/// </summary>
		private static string EmptyAppDirectory()
		{
			string app = UpdateServer.AppDirectory;
			foreach (string file in Directory.GetFiles(app))
				File.Delete(file);
			return app;
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void CheckOffersTheNewerVersion(bool async)
		{
			// Two Release versions are published, and the check should offer the newer one,
			// 1.0.1.0.
			_server.Publish("1.0.0.0", ReleaseTypes.Release);
			_server.Publish("1.0.1.0", ReleaseTypes.Release, "Dratavo.exe", "new");
			UpdateEventArgs available = null;
			ManualResetEventSlim raised = new ManualResetEventSlim();
			EventHandler<UpdateEventArgs> handler = (sender, e) => { available = e; raised.Set(); };
			Manager.UpdateAvailable += handler;
			try
			{
				if (async)
					Manager.CheckForUpdatesAsync(new[] { _server.Host }, ReleaseTypes.Release, ReleaseTypes.Release, true, true);
				else
					Assert.Equal(UpdateCheckStatus.UpdateAvailable, Check(ReleaseTypes.Release, ReleaseTypes.Release).Status);
				// Both paths wait on the event for up to 30000 ms.
				Assert.True(raised.Wait(30000));
			}
			finally
			{
				Manager.UpdateAvailable -= handler;
			}
			Assert.True(available.NeedsUpdate);
			Assert.Equal("1.0.1.0", available.Update.CurrentVersion);
			Assert.Equal("Dratavo.exe", available.Update.Files[0].Name);
		}

		// The installed executable is the library itself, at version 1.0.0.
		[Theory]
		[InlineData(ReleaseTypes.Beta, ReleaseTypes.Beta, null)] // at the newest Beta, and no PTR for a Beta user
		[InlineData(ReleaseTypes.Release, ReleaseTypes.Beta, "0.9.0.0")] // back from Beta to Release
		public void CheckKeepsToThePreferredReleaseType(ReleaseTypes preferred, ReleaseTypes installed, string offered)
		{
			// The manifest's executable points at the library's own assembly, so the installed
			// version is read from that file.
			_server.Manifest.ExecutableFilename = typeof(UpdateManager).Assembly.Location;
			_server.Publish("0.9.0.0", ReleaseTypes.Release);
			_server.Publish("1.0.0", ReleaseTypes.Beta);
			_server.Publish("1.0.1.0", ReleaseTypes.PTR);
			UpdateCheckResult result = Check(preferred, installed);
			Assert.Equal(offered == null ? UpdateCheckStatus.NoUpdate : UpdateCheckStatus.UpdateAvailable, result.Status);
			Assert.Equal(offered, result.Update == null ? null : result.Update.CurrentVersion);
		}

		[Fact]
		public void CheckReportsAnErrorWhenNoHostAnswers()
		{
			// Disposing stops the listener and deletes the root folder, so the only host no longer
			// answers.
			_server.Dispose();
			UpdateCheckResult result = null;
			UpdateCompleteEventArgs completed = Completed(() => result = Check(ReleaseTypes.Release, ReleaseTypes.Release));
			Assert.Equal(UpdateCheckStatus.Error, result.Status);
			Assert.False(completed.IsComplete);
		}

		[Fact]
		public void InstallUpdatesTheAppDirectory()
		{
			string app = EmptyAppDirectory();
			File.WriteAllText(Path.Combine(app, "changed.txt"), "old");
			File.WriteAllText(Path.Combine(app, "same.txt"), "same");
			File.WriteAllText(Path.Combine(app, "obsolete.txt"), "old");
			// Writing the log first lets the test show that Updater.log survives the install,
			// while obsolete.txt is removed.
			Manager.Log("before the install");
			// Files come in name and content pairs: changed.txt is given new content, missing.txt
			// is added, and same.txt keeps its content. obsolete.txt is not listed.
			_server.Publish("1.1.0.0", ReleaseTypes.Release, "changed.txt", "new", "missing.txt", "added", "same.txt", "same");

			UpdateCompleteEventArgs completed = Completed(() => Check(ReleaseTypes.Release, ReleaseTypes.Release, false));

			Assert.True(completed.IsComplete);
			Assert.Equal("new", File.ReadAllText(Path.Combine(app, "changed.txt")));
			Assert.Equal("added", File.ReadAllText(Path.Combine(app, "missing.txt")));
			Assert.Equal("same", File.ReadAllText(Path.Combine(app, "same.txt")));
			Assert.False(File.Exists(Path.Combine(app, "obsolete.txt")));
			Assert.Contains("before the install", File.ReadAllText(Path.Combine(app, "Updater.log")));
		}

		[Fact]
		public void InstallFailsWhenADownloadDoesNotMatchItsHash()
		{
			string app = EmptyAppDirectory();
			_server.Publish("1.2.0.0", ReleaseTypes.Release, "file.txt", "published");
			// A file with different content is zipped over the deployed file.txt, while Update.xml
			// keeps the hash of "published".
			string tampered = Path.Combine(_server.Root, "file.txt");
			File.WriteAllText(tampered, "tampered");
			FileHelper.CopyFile(new FileInfo(tampered), Path.Combine(_server.Root, "Release", "1.2.0.0"), "file.txt");

			UpdateCompleteEventArgs completed = Completed(() => Check(ReleaseTypes.Release, ReleaseTypes.Release, false));

			Assert.False(completed.IsComplete);
			// No file from the failed install may appear in the app directory.
			Assert.False(File.Exists(Path.Combine(app, "file.txt")));
		}

		[Fact]
		public void PatchUpdaterFetchesAMissingUpdater()
		{
			string updater = Path.Combine(UpdateServer.AppDirectory, "curseclientupdater.exe");
			// Deleting the updater first means PatchUpdater must download it rather than find it
			// in place.
			File.Delete(updater);
			_server.Publish("1.3.0.0", ReleaseTypes.Release, "curseclientupdater.exe", "updater");

			Assert.True(Manager.PatchUpdater(new[] { _server.Host }, Check(ReleaseTypes.Release, ReleaseTypes.Release).Update));
			Assert.Equal("updater", File.ReadAllText(updater));
		}

		[Fact]
		public void LogWritesToANewUpdaterLog()
		{
			string log = Path.Combine(UpdateServer.AppDirectory, "Updater.log");
			// The log is deleted first so the count covers only these two calls, one line each.
			File.Delete(log);
			Manager.Log("first");
			Manager.Log("second");
			Assert.Equal(2, File.ReadAllLines(log).Length);
		}

		private static string MacApp(string folder, string version)
		{
			string contents = Path.Combine(folder, "Dratavo.app", "Contents");
			Directory.CreateDirectory(contents);
			// This writes a minimal Info.plist holding only CFBundleShortVersionString, which
			// GetApplicationVersion reads.
			File.WriteAllText(Path.Combine(contents, "Info.plist"), "<?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\"><dict><key>CFBundleShortVersionString</key><string>" + version + "</string></dict></plist>");
			return Path.Combine(folder, "Dratavo.app");
		}

		private Uri[] PublishMacUpdate()
		{
			Manager.ExecutablePath = MacApp(Path.Combine(_server.Root, "installed"), "1.0.0.0");
			MacApp(Path.Combine(_server.Root, "build"), "1.0.1.0");
			Directory.CreateDirectory(Path.Combine(_server.Root, "1.0.1.0"));
			new FastZip().CreateZip(Path.Combine(_server.Root, "1.0.1.0", "Dratavo.zip"), Path.Combine(_server.Root, "build"), true, null);
			_server.AddVersion("1.0.1.0", ReleaseTypes.Release);
			return new[] { _server.Host };
		}

		[Fact]
		public void MacCheckFindsTheNewerApp()
		{
			Uri[] hosts = PublishMacUpdate();
			Assert.Equal(new Version(1, 0, 0, 0), Manager.GetApplicationVersion(Manager.ExecutablePath));
			UpdateCheckResult result = Manager.MacCheckForUpdates(hosts, ReleaseTypes.Release, ReleaseTypes.Release, true, true);
			Assert.Equal(UpdateCheckStatus.UpdateAvailable, result.Status);
			Assert.Equal("1.0.1.0", result.Update.CurrentVersion);
		}

		[Fact]
		public void MacInstallReplacesTheApp()
		{
			Uri[] hosts = PublishMacUpdate();
			UpdateCompleteEventArgs completed = Completed(() => Manager.MacCheckForUpdates(hosts, ReleaseTypes.Release, ReleaseTypes.Release, false, true));
			Assert.True(completed.IsComplete);
			// After the install, the bundle at ExecutablePath should report the newer version.
			Assert.Equal(new Version(1, 0, 1, 0), Manager.GetApplicationVersion(Manager.ExecutablePath));
		}
	}
}
