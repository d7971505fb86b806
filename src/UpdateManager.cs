/*
 * Checks a list of update hosts for a newer version of the app and, unless asked only to check,
 * installs it. Control runs from CheckForUpdates or CheckForUpdatesAsync into CheckAndInstall,
 * which calls DoCheckForUpdates (GetAppManifest, DetermineBestVersion, GetAppUpdate) once per
 * host, then InstallUpdate and DoInstallUpdate; results go out through the UpdateAvailable and
 * UpdateComplete events. The Mac methods follow the same path, but they build the update from the
 * manifest entry and replace a whole bundle at ExecutablePath, which callers must set first.
 * Progress and status text live in change-notifying properties that every step writes. Every step
 * also appends to Updater.log under AppDirectory; the constructor sets that path up.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Dratavo.UpdaterCore
{
	/// <summary>
	/// This file is used to check for updates, display an update UI and appropriately update Dratavo.
	/// Important Notes: Do NOT use Dratavo.Debugging namespace. It is a circular namespace dependency.
	/// </summary>
	public class UpdateManager : INotifyPropertyChanged
	{
		/// <summary>
		/// Created lazily by Instance. The public constructor still lets callers make more
		/// instances, and each one re-runs InitializeLogging on the same static log path.
		/// </summary>
		private static UpdateManager mInstance = null;
		/// <summary>
		/// Static, so Log calls from the UI thread and from check tasks on pool threads, across
		/// every instance, take turns creating and appending to the single log file.
		/// </summary>
		private static readonly object sLock = new object();

		/// <summary>
		/// Used only in the "Step n of 3" label. The Windows install uses steps 1 and 2, and the
		/// Mac install uses steps 1 to 3.
		/// </summary>
		private const int TotalSteps = 3;
		private double _updateProgress;
		private double _updateProgressMaximum;
		/// <summary>
		/// Static and shared by every instance. DoInstallUpdate also compares against it so that
		/// obsolete-file cleanup keeps the log file.
		/// </summary>
		private static string _logPath;

		/// <summary>
		/// Shown until the first step overwrites it.
		/// </summary>
		private string _updateMessage = "Please wait...";
		private string _updateStep = "Preparing";

		public UpdateManager ()
		{
			// Log swallows its own failures, so construction never fails because the log file
			// can't be written.
			InitializeLogging ();
		}
		/// <summary>
		/// Gets the updater singleton for this library.
		/// </summary>
		public static UpdateManager Instance
		{
			get
			{
				// Only the first call creates the instance; later calls return that same object.
				if (mInstance == null)
				{
					mInstance = new UpdateManager ();
				}
				return mInstance;
			}
		}
		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged (string name)
		{
			// Copying the delegate to a local means an unsubscribe between the null check and the
			// call can't leave a null to invoke.
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler (this, new PropertyChangedEventArgs (name));
			}
		}

		#region Properties


		/// <summary>
		/// Like the other setters here, it raises PropertyChanged on every assignment, even when
		/// the value doesn't change. Bindings must use these exact property-name strings.
		/// </summary>
		public string UpdateMessage {
			get { return _updateMessage; }
			set { 
				_updateMessage = value;
				OnPropertyChanged ("UpdateMessage");
			}
		}
		public string UpdateStep {
			get { return _updateStep; }
			set { 
				_updateStep = value;
				OnPropertyChanged ("UpdateStep");
			}
		}
		public double UpdateProgress {
			get { return _updateProgress; }
			set { 
				_updateProgress = value;
				OnPropertyChanged ("UpdateProgress");
			}
		}
		public double UpdateProgressMaximum {
			get { return _updateProgressMaximum; }
			set { 
				_updateProgressMaximum = value;
				OnPropertyChanged ("UpdateProgressMaximum");
			}
		}
        /// <summary>
        /// Starts true, so a bound progress bar shows indeterminate until an install phase knows
        /// its file count and clears it.
        /// </summary>
        private bool updateIsProgressUnknown = true;
        public bool IsProgressUnknown
        {
            get { return updateIsProgressUnknown; }
            set
            {
                updateIsProgressUnknown = value;
                OnPropertyChanged("IsProgressUnknown");
            }
        }
        public string AppDirectory
        {
            get
            {
                // Rebuilt on every read as the Personal special folder plus Library/Dratavo. The
                // Windows install copies files into this folder, checks them here and prunes files
                // from it, so it is the install directory as well as the log directory.
                string path = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.Personal), "Library", "Dratavo");
                return path;
            }
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Always adds exactly 1 to UpdateProgress whatever the step is; step only changes the
        /// label. For example, IncrementProgress(2, "Downloading file 3 of 7...") moves the bar one
        /// unit and shows "Step 2 of 3".
        /// </summary>
        public void IncrementProgress(int step, string message)
		{
			UpdateProgress++;
			UpdateStep = "Step " + step + " of " + TotalSteps;
			UpdateMessage = message;
		}

		#endregion

		#region Logging

		/// <summary>
		/// Runs from the constructor, so _logPath is set before any other Log call. It writes a
		/// header block that separates runs in the log, because the file is appended to and never
		/// truncated.
		/// </summary>
		public void InitializeLogging ()
		{
			_logPath = Path.Combine (AppDirectory, "Updater.log");
			Log ("--------------------");
			Log ("Operating System: {0}", Environment.OSVersion);
			Log ("Application Folder: {0}", AppDirectory);
			Log ("--------------------");
		}

		public void Log (string data)
		{
			try
			{
				lock (sLock)
				{
					// Creating an empty file first lets the append below always open an existing
					// file.
					if (!File.Exists (_logPath))
					{
						File.CreateText (_logPath).Close ();
					} 

					using (StreamWriter sw = File.AppendText (_logPath)) {
						// Timestamps use UTC with a 24-hour clock, e.g. "[2024-01-31 13:05:09]
						// message". The example is only a format sample.
						sw.WriteLine ("[" + DateTime.UtcNow.ToString ("yyyy-MM-dd HH:mm:ss") + "] " + data);
					}
				}
			}
			catch { }
		}

		public void Log (string msg, params object[] pArgs)
		{
			// pArgs fill the {0}, {1}… placeholders in msg before the text goes to the
			// single-argument overload.
			Log (string.Format (msg, pArgs));
		}

		public void LogError (Exception x, string message = null)
		{
			string exceptionMessage = BuildExceptionMessage (x);
			if (message != null)
			{
				// The caller's context line comes first, and the exception details follow on the
				// next line.
				exceptionMessage = message + Environment.NewLine + exceptionMessage;
			}
			Log (exceptionMessage);
		}

		/// <summary>
		/// Builds one text block with type, message and stack trace for each exception in a chain.
		/// </summary>
		public static string BuildExceptionMessage (Exception x)
		{
			Exception logException = x;
			// When an inner exception exists, the walk starts there and skips the outer one. For
			// example, A wrapping B wrapping C logs B and then C, and A's own message is never
			// written.
			if (x.InnerException != null)
				logException = x.InnerException;

			string errorMessage = string.Empty;

			// Follows InnerException until it reaches null, adding a blank-line separator between
			// entries.
			while (logException != null)
			{
				if (errorMessage != string.Empty) {
					errorMessage += Environment.NewLine;
				}

				errorMessage += "Type: " + logException.GetType().ToString () + Environment.NewLine + Environment.NewLine + "Message: " + logException.Message + Environment.NewLine + Environment.NewLine + "Stack Trace: " + logException.StackTrace + Environment.NewLine;
				logException = logException.InnerException;
			}

			return errorMessage;
		}
		#endregion

		#region Events
		/// <summary>
		/// Carries check results: NeedsUpdate true with the update when checkOnly is set, or
		/// NeedsUpdate false when there is nothing newer.
		/// </summary>
		public event EventHandler<UpdateEventArgs> UpdateAvailable;

		/// <summary>
		/// Carries install outcomes, and also check failures from CheckAndInstall. In those, Update
		/// is null and IsComplete is false.
		/// </summary>
		public event EventHandler<UpdateCompleteEventArgs> UpdateComplete;

		private void RaiseCheckError (Exception ex)
		{
			if (UpdateAvailable != null)
			{
				UpdateAvailable (this, new UpdateEventArgs { Error = ex, Update = null, NeedsUpdate = false });
			}
		}

		/// <summary>
		/// update is null when the failure happened before any update was chosen, as with check
		/// errors.
		/// </summary>
		private void RaiseUpdateError (Exception ex, AppUpdate update)
		{
			if (UpdateComplete != null)
			{
				UpdateComplete (this, new UpdateCompleteEventArgs
									{
										Update = update,
										Error = ex,
										IsComplete = false
									});
			}
		}

		/// <summary>
		/// Handlers run on whichever thread performed the install. After CheckForUpdatesAsync that
		/// is a thread-pool thread, so UI subscribers have to marshal back to the UI thread
		/// themselves.
		/// </summary>
		private void RaiseUpdateComplete (AppUpdate update)
		{
			if (UpdateComplete != null)
			{
				UpdateComplete (this, new UpdateCompleteEventArgs
									{
										Update = update,
										Error = null,
										IsComplete = true
									});
			}
		}

		private void RaiseUpdateAvailable (AppUpdate update)
		{
			if (UpdateAvailable != null)
			{
				UpdateAvailable (this, new UpdateEventArgs
									   {
										   Update = update,
										   NeedsUpdate = true
									   });
			}
		}

		private void RaiseNoUpdateAvailable ()
		{
			if (UpdateAvailable != null)
			{
				UpdateAvailable (this, new UpdateEventArgs
									   {
										   NeedsUpdate = false
									   });
			}
		}
		#endregion


		// This method gets the app manifest, which contains metadata for every version/release-type of Dratavo. A manifest describes the overall app.
		public AppManifest GetAppManifest (Uri host)
		{
			// Returns null on either a download failure or a parse failure, and DoCheckForUpdates
			// treats null as an error.
			byte[] appManifestXMLData = null;
			Uri appManifestLocation = new Uri (host + "Manifest.xml");
			Log ("[GetAppManifest] Getting root manifest from: " + appManifestLocation);
			try
			{
				// The client is built with a 5-second timeout, so one host that doesn't answer
				// delays the move to the next host only briefly.
				using (var client = new WebClientWithTimeout (5))
				{
					appManifestXMLData = client.DownloadData (appManifestLocation);
				}
			}
			catch (Exception x)
			{
				Log ("[GetAppManifest] Failed to download root manifest from: " + appManifestLocation.ToString () + ". Error: " + x.Message + ". Stack: " + x.StackTrace);
				return null;
			}

			try
			{
				return AppManifest.Deserialize (appManifestXMLData);
			}
			catch (Exception x)
			{
				Log ("[GetAppManifest] Failed to deserialize root manifest XML from: " + appManifestLocation.ToString () + ". Error: " + x.Message + ". Stack: " + x.StackTrace);
				return null;
			}

		}

		/// <summary>
		/// Chooses the target version from the manifest entries, using the release-type ordering: a
		/// lower value means a more stable channel. The result is null when no entry is at or below
		/// the preferred type.
		/// </summary>
		private AppVersion DetermineBestVersion (Version installedVersion, ReleaseTypes installedReleaseType, ReleaseTypes preferredReleaseType, IEnumerable<AppVersion> appVersions)
		{
			// first, we must only include version at, or below our preferred version type.
			// else, our beta user would get upgraded to the PTR every time a new version came out.
			var supportedVersions = appVersions.Where (p => p.ReleaseType <= preferredReleaseType).ToArray ();

			// Reached when the user moved to a more stable channel than the installed one. The
			// code returns the highest supported version without comparing it to the installed
			// version. For example, installed 2.0 beta with preferred release and release entries
			// 1.5 and 1.8 gives 1.8.
			if (preferredReleaseType < installedReleaseType)
			{
				// special case: user switched from beta to release
				// we want to downgrade them to the most recent version which is less than or equal to their current version.
				Log ("[DetermineBestVersion] The preferred release type '" + preferredReleaseType + "' is less than the installed release type '" + installedReleaseType + "'.");
				// OrderByDescending is stable, so when two entries have the same version, the one
				// listed first in the manifest wins.
				var downgradeVersion = supportedVersions.OrderByDescending (p => p.Version).FirstOrDefault ();
				if (downgradeVersion != null)
				{
					Log ("[DetermineBestVersion] Found downgrade version '" + downgradeVersion.VersionString + "' with release type '" + downgradeVersion.ReleaseType + "'");
				}
				else
				{
					Log ("[DetermineBestVersion] Unable to find downgrade version!");
				}
				return downgradeVersion;
			}
			else
			{
				AppVersion less;

				// common: they are using the highest available release, see if they need to upgrade to a re-release.
				var greater = supportedVersions.Where (p => p.Version > installedVersion).OrderByDescending (p => p.Version).FirstOrDefault ();
				if (greater != null)
				{
					Log ("[DetermineBestVersion] Found upgrade version: " + greater.VersionString);
					return greater;
				}

				// If nothing is higher, the highest supported version is returned even when it is
				// lower. For example, installed 3.0 with supported entries 2.0 and 2.5 returns
				// 2.5, and DoCheckForUpdates then sees 2.5 ≠ 3.0 and reports it as an available
				// update.
				less = supportedVersions.OrderByDescending (p => p.Version).FirstOrDefault ();
				if (less != null)
				{
					Log ("[DetermineBestVersion] Found best version: " + less.VersionString);
				}
				else
				{
					Log ("[DetermineBestVersion] Found no version.");
				}
				return less;
			}
		}

		/// <summary>
		/// Never throws. Every failure, including a null manifest or update, is turned into a
		/// result with Error status, so the host loop can move on to the next host.
		/// </summary>
		private UpdateCheckResult DoCheckForUpdates (Uri host, ReleaseTypes installedReleaseType, ReleaseTypes preferredReleaseType)
		{
			try
			{
				// 'host' must not be null (i.e. we need a valid Uri)
				AppManifest appManifest = GetAppManifest (host);

				if (appManifest == null)
				{
					throw new Exception ("The app manifest could not be downloaded from: " + host);
				}

				Version version;
				// A relative ExecutableFilename resolves against the process's current directory,
				// not AppDirectory.
				if (File.Exists (appManifest.ExecutableFilename))
				{
					FileVersionInfo fviExe = FileVersionInfo.GetVersionInfo (appManifest.ExecutableFilename);
					version = new Version (fviExe.ProductVersion);
				}
				else
				{
					Log ("The executable '" + appManifest.ExecutableFilename + "' could not be found");
					version = new Version (0, 0, 0, 0);
				}

				var bestVersion = DetermineBestVersion (version, installedReleaseType, preferredReleaseType, appManifest.Versions);

				// Version equality compares all four components. Equal means no update, and
				// Version in the result may be null when the manifest had no usable entry.
				if ((bestVersion == null) || (bestVersion.Version == version))
				{
					Log ("[DoCheckForUpdates] No update found for installed version '" + version + "' of release type '" + installedReleaseType + "' with preferred release type '" + preferredReleaseType + "'");

					return new UpdateCheckResult
						   {
							   Version = bestVersion,
							   Status = UpdateCheckStatus.NoUpdate
						   };
				}
				else
				{
					// Downloads that version's Update.xml, which lists the files and hashes that
					// DoInstallUpdate checks.
					AppUpdate update = GetAppUpdate (new Uri (host.ToString ()), bestVersion.ReleaseType, bestVersion.Version);

					if (update == null)
					{
						throw new Exception ("App update failed to download properly.");
					}

					return new UpdateCheckResult
						   {
							   Version = bestVersion,
							   Update = update,
							   Status = UpdateCheckStatus.UpdateAvailable
						   };
				}
			}
			catch (Exception x)
			{
				LogError (x, "[DoCheckForUpdates] General exception occured.");
				return new UpdateCheckResult
					   {
						   Status = UpdateCheckStatus.Error,
						   Error = x
					   };
			}
		}

		/// <summary>
		/// Tries the hosts in order, acts on the first non-error result, and fires events according
		/// to checkOnly and raiseEvents.
		/// </summary>
		private UpdateCheckResult CheckAndInstall (Uri[] hosts, ReleaseTypes installedReleaseType, ReleaseTypes preferredReleaseType, bool checkOnly, bool raiseEvents)
		{
			// This placeholder is returned when hosts is empty. When every host fails, result
			// holds the last host's Error result instead.
			UpdateCheckResult result = new UpdateCheckResult { Status = UpdateCheckStatus.Error };

			Log ("[CheckAndInstall] Checking for updates from the following hosts: " + string.Join (", ", hosts.Select (p => p.ToString ())) + ". Installed type '" + installedReleaseType + "' and preferred type '" + preferredReleaseType + "'");

			Uri preferredHost = null;
			foreach (var host in hosts)
			{
				Log ("[CheckAndInstall] Trying host: " + host);
				UpdateMessage = "Checking for updates...";
				try
				{
					result = DoCheckForUpdates (host, installedReleaseType, preferredReleaseType);
					if (result.Status != UpdateCheckStatus.Error)
					{
						preferredHost = host;
						break;
					}
				}
				catch (Exception x)
				{
					LogError (x, "[CheckAndInstall] Failed to check for updates from host: " + host);
				}
			}

			if (preferredHost != null)
			{
				Log ("[CheckAndInstall] Preferred host determined to be: " + preferredHost);
				// Sorting on the boolean puts the host that answered first, and the stable sort
				// keeps the others in order. For example, [A, B, C] where B answered becomes [B,
				// A, C], so the install tries B first.
				hosts = hosts.OrderByDescending (p => p.Equals (preferredHost)).ToArray ();
			}

			switch (result.Status)
			{
				case UpdateCheckStatus.Error:
					LogError (result.Error, "Failed to check for updates!");
					UpdateMessage = "An error occured while connecting to update server.";

					if (raiseEvents)
					{
						RaiseUpdateError (result.Error, null);
					}
					break;
				case UpdateCheckStatus.NoUpdate:
					if (result.Version == null)
					{
						Log ("[CheckAndInstall] Latest version is NULL");
					}
					else
					{
						Log ("[CheckAndInstall] Latest version is release type '{0}' and version '{1}'", result.Version.ReleaseType, result.Version.VersionString);
					}
					Log ("[CheckAndInstall] No update is available.");
					UpdateMessage = "No updates are available. You are using the latest version of Dratavo.";

					if (raiseEvents)
					{
						RaiseNoUpdateAvailable ();
					}
					break;
				case UpdateCheckStatus.UpdateAvailable:
					// A full install runs inline on this thread. InstallUpdate raises
					// UpdateComplete whatever raiseEvents is set to, and UpdateAvailable is not
					// raised in that case.
					if (!checkOnly)
					{
						InstallUpdate (hosts, result.Update);
					}
					else if (raiseEvents)
					{
						RaiseUpdateAvailable (result.Update);
					}
					break;
			}

			return result;
		}

		/// <summary>
		/// Returns null for a null host, a bad URL, a failed download or XML that won't parse. Each
		/// case is logged, and none throws.
		/// </summary>
		public AppUpdate GetAppUpdate (Uri host, ReleaseTypes releaseType, Version version, bool isIntegrityCheck = false)
		{
			if (host == null)
			{
				Log ("Unable to get app update XML. The 'host' parameter is null.");
				return null;
			}

			byte[] appUpdateXMLData = null;
			Uri appUpdateLocation = null;

			try
			{
				appUpdateLocation = new Uri (host, releaseType + "/" + version + "/Update.xml");
			}
			catch (Exception x)
			{
				LogError (x, "Failed to create valid update URL update XML from host '" + host + "' and release type '" + releaseType + "'");
				return null;
			}

			Log ((isIntegrityCheck ? "[IntegrityCheck]" : "[GetAppUpdate]") + " Getting application version manifest from: " + appUpdateLocation);

			// Integrity checks get a shorter 5-second limit, against 10 seconds for a normal
			// check.
			int timeoutSeconds = isIntegrityCheck ? 5 : 10;

			try
			{
				using (var client = new WebClientWithTimeout (timeoutSeconds))
				{
					appUpdateXMLData = client.DownloadData (appUpdateLocation);
				}
			}
			catch (Exception x)
			{
				if (version == null)
				{
					LogError (x, "Failed to download application update from: " + appUpdateLocation);
				}
				else
				{
					LogError (x, "Version specific application update file failed to download from: " + appUpdateLocation);
				}
				return null;
			}

			try
			{
				return AppUpdate.Deserialize (appUpdateXMLData);
			}
			catch (Exception x)
			{
				Log ("Failed to deserialize update XML from: " + appUpdateLocation.ToString () + ". Error: " + x.Message + ". Stack: " + x.StackTrace);
				return null;
			}

		}

		/// <summary>
		/// Runs the whole check, and the install when checkOnly is false, before returning. An
		/// exception that escapes CheckAndInstall reaches t.Result wrapped in an AggregateException
		/// and is turned into an Error result here.
		/// </summary>
		public UpdateCheckResult CheckForUpdates (Uri[] hosts, ReleaseTypes preferredReleaseType, ReleaseTypes installedReleaseType, bool checkOnly, bool raiseEvents)
		{
			try
			{
				Task<UpdateCheckResult> t = new Task<UpdateCheckResult> (() => CheckAndInstall (hosts, installedReleaseType, preferredReleaseType, checkOnly, raiseEvents));
				// RunSynchronously runs the task on the calling thread when the scheduler allows,
				// so a UI caller stays blocked through downloads and any MessageBox prompt.
				t.RunSynchronously ();
				return t.Result;
			}
			catch (Exception x)
			{
				LogError (x, "CheckForUpdates failed, due to a task error.");
				return new UpdateCheckResult
					   {
						   Error = x,
						   Status = UpdateCheckStatus.Error
					   };
			}
		}

		/// <summary>
		/// Returns right after queuing the work on the default scheduler. Outcomes arrive only
		/// through events, and the catch here covers only failures to start the task.
		/// </summary>
		public void CheckForUpdatesAsync (Uri[] hosts, ReleaseTypes preferredReleaseType, ReleaseTypes installedReleaseType, bool checkOnly, bool raiseEvents)
		{
			try
			{
				Task t = new Task (() => CheckAndInstall (hosts, installedReleaseType, preferredReleaseType, checkOnly, raiseEvents));
				t.Start ();
			}
			catch (Exception x)
			{
				LogError (x, "CheckForUpdatesAsync failed, due to a task error.");
				if (raiseEvents)
				{
					RaiseUpdateError (x, null);
				}
			}
		}

		#region Install updater
		/// <summary>
		/// Compares the updater executable next to this assembly with the manifest hash, and
		/// downloads it when the file is missing or different. It returns false only when the
		/// directory can't be found, the manifest has no updater entry, or something throws.
		/// Otherwise it returns true, including after download attempts.
		/// </summary>
		public bool PatchUpdater (Uri[] hosts, AppUpdate update)
		{
			try
			{
				// get the working directory
				string path = Path.GetDirectoryName (typeof (UpdateManager).Assembly.Location);

				if (path == null)
				{
					Log ("[PatchUpdater] Unable to determine the working directory. The updater will not be patched!");
					return false;
				}

				// find the updater exe... run for cover.
				AppUpdateFile updaterFile = update.Files.FirstOrDefault (p => p.Name.ToLowerInvariant () == "curseclientupdater.exe");

				if (updaterFile == null)
				{
					Log ("[PatchUpdater] The updater exe is missing from the update's manifest. The updater will not be patched!");
					return false;
				}

				bool needsPatch = false;

				string updaterPath = Path.Combine (path, updaterFile.Name);

				if (!File.Exists (updaterPath))
				{
					needsPatch = true;
				}
				else
				{
					// get the updater exe hash on disk
					string fileHash = FileHelper.GetFileHash (updaterPath);

					// compare
					if (updaterFile.Hash != fileHash)
					{
						needsPatch = true;
					}
				}

				if (!needsPatch)
				{
					return true;
				}

				Log ("[PatchUpdater] The updater will be patched!");

				// Tries the hosts in order and stops at the first successful download.
				foreach (var host in hosts)
				{
					bool completed = DownloadUpdateFile (host, update, updaterFile);

					if (!completed)
					{
						Log ("[PatchUpdater] Failed to download updater from:" + host);
					}
					else
					{
						break;
					}
				}

				// sweet!
				return true;
			}
			catch (Exception x)
			{
				LogError (x, "[PatchUpdater] Failed to patch updater!");
				return false;
			}
		}

		/// <summary>
		/// Downloads the named file's zip into a per-version temp folder, extracts it, and copies
		/// the extracted file into AppDirectory.
		/// </summary>
		private bool DownloadUpdateFile (Uri host, AppUpdate update, AppUpdateFile file)
		{
			try
			{
				string destinationPath = AppDirectory;

				string tempPath = FileHelper.TempPath;

				tempPath = Path.Combine (tempPath, update.Version.ToString ());

				using (WebClient wc = new WebClient ())
				{
					// local file, start by downloading the zip file of this version.
					string zipFilePath = Path.Combine (tempPath, file.Name + ".zip");

					// get the directory name
					string zipFileDirectory = Path.GetDirectoryName (zipFilePath);

					if (!Directory.Exists (zipFileDirectory))
					{
						Directory.CreateDirectory (zipFileDirectory);
					}

					// Backslashes in manifest names become URL slashes. For example, "bin\a.dll"
					// is fetched from "<host><release type>/<current version>/bin/a.dll.zip".
					Uri url = new Uri (host, update.ReleaseType + "/" + update.CurrentVersion + "/" + file.Name.Replace ("\\", "/") + ".zip");
					Log ("[PatchUpdater] Downloading File: {0}", url.ToString ());

					wc.DownloadFile (url, zipFilePath);

					if (!File.Exists (zipFilePath))
					{
						Log ("[PatchUpdater] Error Processing File: {0}", file.Name);
						return false;
					}

					FileHelper.ExtractFile (zipFilePath);

					File.Delete (zipFilePath);

					// File.Copy without overwrite throws when the target exists, so any existing
					// copy is deleted first.
					if (File.Exists (Path.Combine (destinationPath, file.Name)))
					{
						File.Delete (Path.Combine (destinationPath, file.Name));
					}

					// Expects ExtractFile to leave the file at tempPath plus its manifest name.
					File.Copy (Path.Combine (tempPath, file.Name), Path.Combine (destinationPath, file.Name));

					Log ("[PatchUpdater] The updater has been patched!");
				}
				return true;
			}
			catch (Exception x)
			{
				LogError (x, "[PatchUpdater] Error Processing File: " + file.Name);
				return false;
			}
		}
		#endregion

		/// <summary>
		/// Runs DoInstallUpdate against each host until one returns a non-Error status. Anything
		/// except Successful becomes an UpdateComplete error, and it raises events whatever the
		/// caller's raiseEvents was.
		/// </summary>
		private void InstallUpdate (Uri[] hosts, AppUpdate update, bool retry = false)
		{
			try
			{
				Log ("[InstallUpdate] Attempting to installing update from the following hosts: " + string.Join (", ", hosts.Select (p => p.ToString ())));
				InstallResult result = new InstallResult { Status = InstallStatus.Error };

				foreach (var host in hosts)
				{
					result = DoInstallUpdate (host, update, retry);

					if (result.Status != InstallStatus.Error)
					{
						break;
					}
				}

				if (result.Status != InstallStatus.Successful)
				{
					RaiseUpdateError (result.Error, update);
				}
				else
				{
					RaiseUpdateComplete (update);
				}
			}
			catch (Exception x)
			{
				LogError (x, "General error during InstallUpdate!");
				RaiseUpdateError (x, update);
			}
		}

		protected bool ProcessIsRuning (string exeName)
		{
			// Process names carry no extension, so "Dratavo.exe" is looked up as "dratavo". Any
			// lookup failure counts as not running.
			string fileName = Path.GetFileNameWithoutExtension (exeName).ToLowerInvariant ();
			try
			{
				return Process.GetProcessesByName (fileName).Any ();
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Makes up to 10 rounds; each kills every matching process and then waits 1 second. It
		/// returns true only when a lookup finds none, so it returns false if the last round's
		/// kills weren't confirmed. Callers therefore check again with ProcessIsRuning. For
		/// example, a process that exits after the first kill is confirmed gone in round two, about
		/// a second later.
		/// </summary>
		private bool KillProcess (string exeName)
		{
			string fileName = Path.GetFileNameWithoutExtension (exeName).ToLowerInvariant ();
			for (int attempt = 0; attempt < 10; attempt++)
			{
				try
				{
					// try to get processes with that name.
					var processes = Process.GetProcessesByName (fileName);
					if (processes.Length == 0)
					{
						return true;
					}

					foreach (var process in processes)
					{
						try
						{
							process.Kill ();
						}
						catch (Exception x)
						{
							LogError (x, "Failed to stop process: " + process.ProcessName);
						}
					}
					Thread.Sleep (1000);
				}
				catch (Exception x)
				{
					LogError (x, "Unhandled exception trying to kill process: " + fileName);
				}
			}

			return false;
		}
		/// <summary>
		/// Installs in phases: close the app, hash-check local files, handle locked files, download
		/// and verify changed files into temp, copy them into AppDirectory, delete files not in the
		/// manifest, and remove temp. Each phase returns early on failure, before the later phases
		/// touch anything.
		/// </summary>
		private InstallResult DoInstallUpdate (Uri host, AppUpdate update, bool retry = false)
		{
			Stopwatch sw = Stopwatch.StartNew ();

			bool fileLocked = false;
			string mainExe;

			try
			{
				Log ("[DoInstallUpdate] Installing update from host: " + host);

				UpdateMessage = "Preparing to install update...";

				mainExe = update.MainExectuable;

				// These checks use the current directory. If only Dratavo.exe exists, the name
				// becomes "Dratavo.exe"; if only DratavoClient.exe exists, it becomes
				// "DratavoClient.exe"; if neither exists, "Dratavo.exe"; if both exist, the
				// manifest value stays.
				if (!File.Exists ("Dratavo.exe"))
				{
					mainExe = "DratavoClient.exe";
				}

				if (!File.Exists ("DratavoClient.exe"))
				{
					mainExe = "Dratavo.exe";
				}

				Log ("Closing " + mainExe);
				// Aborts only when the kill failed and the process is still running.
				if (!KillProcess (mainExe) && ProcessIsRuning (mainExe))
				{
					throw new Exception ("Unable to kill main exe: " + mainExe);
				}

				try
				{
					// Failing to close the UI process is logged and doesn't stop the install.
					KillProcess ("DratavoUI.exe");
				}
				catch (Exception)
				{
					Log ("Error while closing DratavoUI.exe");
				}
			}
			catch (Exception x)
			{
				Log ("Error while closing DratavoClient.exe");
				return new InstallResult (x);
			}

			string currentWorkingDirectory = AppDirectory;

			IsProgressUnknown = false;
			// The verification pass below advances the bar once per manifest file.
			UpdateProgressMaximum = update.Files.Count;

			try
			{
				// check to see if our files are up to date
				int file = 0;
				int totalFiles = update.Files.Count;

				foreach (var diskFile in update.Files)
				{
					IncrementProgress (1, "Verifying file " + (++file) + " of " + totalFiles + "...");

					// The updater entry is marked up to date, so this method never downloads it.
					if (diskFile.Name.ToLowerInvariant () == "curseclientupdater.exe")
					{
						// updater has already updated, skip this file
						diskFile.NeedsUpdate = false;
						continue;
					}

					string currentFile = Path.Combine (currentWorkingDirectory, diskFile.Name);

					if (!File.Exists (currentFile))
					{
						Log ("Missing File: {0}", diskFile.Name);
						diskFile.NeedsUpdate = true;
					}
					else
					{
						// Files whose hash matches keep whatever NeedsUpdate value they already
						// had.
						string fileHash = FileHelper.GetFileHash (currentFile);

						if (diskFile.Hash != fileHash)
						{
							FileInfo fi = new FileInfo (currentFile);

							// wait for a bit while it releases.
							// Attempt three times
							for (int i = 1; i <= 3; i++)
							{
								if (!FileHelper.IsFileLocked (fi)) break;

								Log ("File in Use (Attempt" + i + ") " + fi.Name);

								// if the file is an exe, try to kill the process.
								if (fi.Extension.ToLower () == ".exe")
								{
									Log ("Unable to update an exe file. We will attempt to kill the running process...");
									if (!KillProcess (fi.Name) && ProcessIsRuning (fi.Name))
									{
										Log ("Failed to stop process '" + fi.Name + "'");
									}
									else
									{
										Log ("Process '" + fi.Name + "' has been killed!");
									}
								}

								// now, check to ensure the main exe isn't running still, just in case there was a crash and the updater is now running
								if (ProcessIsRuning (mainExe))
								{
									Log ("Main exe is still running. We will attempt to kill it again!");
									if (!KillProcess (mainExe))
									{
										Log ("Unable to kill main process!");
									}
								}
								else
								{
									Log ("Main exe is not running. File must be held by another process.");
								}

								// check to ensure the 'curseui' exe isn't running
								if (ProcessIsRuning ("DratavoUI.exe"))
								{
									Log ("DratavoUI is still running. We will attempt to kill it again!");
									if (!KillProcess ("DratavoUI.exe"))
									{
										Log ("Unable to kill DratavoUI process!");
									}
								}
								else
								{
									Log ("DratavoUI is not running. File must be held by another process.");
								}

								// wait for a bit while it releases.
								Thread.Sleep (1000);

								if (!FileHelper.IsFileLocked (fi)) break;

								if (i == 3)
								{
									fileLocked = true;
								}
							}

							if (fileLocked)
							{
								// Leaves the verification loop, so later files are not checked in
								// this pass.
								break;
							}

							Log ("Installed file different from update: {0} - Expected: {1} | Local: {2}", diskFile.Name, diskFile.Hash, fileHash);

							diskFile.NeedsUpdate = true;
						}
					}
				}
			}
			catch (Exception x)
			{
				Log ("Error checking local files.");
				return new InstallResult (x);
			}

			// On a retry run, a locked file fails at once without a second prompt, so each Retry
			// click gives exactly one more full attempt.
			if (fileLocked && retry)
			{
				Log ("A file is in use, waiting to update.");
				return new InstallResult (new Exception ("File in use"));
			}

			if (fileLocked)
			{
				// The dialog is shown on whichever thread is installing. Retry runs the whole
				// method again, including process closing and verification.
				DialogResult result = MessageBox.Show ("A file is in use by another application, please make sure you close any games you may have open.", "Dratavo Update", MessageBoxButtons.RetryCancel);

				if (result == DialogResult.Cancel)
				{
					Log ("A file is in use, waiting to update.");
					return new InstallResult (new Exception ("File in use"));
				}
				else
				{
					return DoInstallUpdate (host, update, true);
				}
			}

			// get the list of files that we need
			AppUpdateFile[] filesThatNeedUpdating = update.Files.Where (p => p.NeedsUpdate).ToArray ();

			// The bar restarts for the download phase, scaled to the number of files that need
			// updating.
			UpdateProgress = 0;
			UpdateProgressMaximum = filesThatNeedUpdating.Length;

			// download new files
			UpdateMessage = "Downloading update...";
			string tempPath = FileHelper.TempPath;

			// Temp files are grouped per update version, so extracted paths mirror the manifest's
			// relative names below this folder.
			tempPath = Path.Combine (tempPath, update.Version.ToString ());


			int currentFileIndex = 1;
			int fileCount = filesThatNeedUpdating.Count ();

			// One client with a 600-second timeout is reused for every file in this install.
			using (WebClientWithTimeout wc = new WebClientWithTimeout (600))
			{
				foreach (var fileToUpdate in filesThatNeedUpdating)
				{
					try
					{
						// local file, start by downloading the zip file of this version.
						string zipFilePath = Path.Combine (tempPath, fileToUpdate.Name + ".zip");

						// get the directory name
						string zipFileDirectory = Path.GetDirectoryName (zipFilePath);

						// Manifest names can contain subfolders, and CreateDirectory makes any
						// missing ones; it does nothing when they exist.
						Directory.CreateDirectory (zipFileDirectory);

						Uri url = new Uri (host, update.ReleaseType + "/" + update.CurrentVersion + "/" + fileToUpdate.Name.Replace ("\\", "/") + ".zip");
						Log ("Downloading File: {0}", url.ToString ());

						IncrementProgress (2, "Downloading file " + currentFileIndex + " of " + fileCount + "...");

						// Makes at most three download attempts, with a 1-second pause before the
						// second and third. For example, failures on attempts 1 and 2 followed by
						// success on 3 break out; three failures reach i = 4 and abort the
						// install.
						for (int i = 1; i <= 4; i++)
						{
							if (i >= 4)
							{
								return new InstallResult (new Exception ("File does not exist after downloading: " + fileToUpdate.Name));
							}
							if (i > 1)
							{
								Log ("Waiting 1 second before attempting to re-download file: " + fileToUpdate.Name);
								Thread.Sleep (1000);
							}

							try
							{
								wc.DownloadFile (url, zipFilePath);
							}
							catch (Exception x)
							{
								LogError (x, "Failed to download file from '" + url + "' to '" + zipFilePath + "'");
								continue;
							}

							if (File.Exists (zipFilePath))
							{
								Log ("File successfully downloaded: " + fileToUpdate.Name);
								break;
							}
							else
							{
								Log ("File '{0}' not found after downloading to '{1}'", fileToUpdate.Name, zipFilePath);
								continue;
							}
						}


						FileHelper.ExtractFile (zipFilePath);

						// verify old file hash against zip hash

						string tempFilePath = Path.Combine (tempPath, fileToUpdate.Name);
						// The extracted file is checked against the manifest hash before anything
						// is installed. On a mismatch the zip's own hash is logged as well, so a
						// bad download can be told apart from a bad archive.
						string localFileHash = FileHelper.GetFileHash (tempFilePath);

						if (fileToUpdate.Hash != localFileHash)
						{
							string zipFileHash = FileHelper.GetFileHash (zipFilePath);
							Log ("[Error] Extracted file different from update: {0} - Expected: {1} | Local: {2} | ZIP: {3}", fileToUpdate.Name, fileToUpdate.Hash, localFileHash, zipFileHash);
							return new InstallResult (new Exception ("Extracted file different from update."));
						}

						// Deleted only after verification, so only extracted files remain in temp
						// for the copy phase.
						File.Delete (zipFilePath);

						currentFileIndex++;
					}
					catch (Exception x)
					{
						LogError (x, "Unhandled exception while downloading or extracting file: " + fileToUpdate.Name);
						return new InstallResult (x);
					}
				}
			}



			// this will be the source directory of the files being extracted.
			DirectoryInfo tempDirectory = null;

			UpdateProgress = 0;
			UpdateProgressMaximum = filesThatNeedUpdating.Count ();

			try
			{
				tempDirectory = new DirectoryInfo (tempPath);

				if (!tempDirectory.Exists)
				{
					throw new Exception ("Temp folder does not exist after downloading files");
				}

				//decompress all of the stuff into the current bin folder.
				UpdateMessage = "Installing update...";

				// Before we install new files we need to make sure the main exe isn't still running!

				if (ProcessIsRuning (mainExe))
				{
					Log ("[Install Files] Main exe is still running. We will attempt to kill it again!");
					if (!KillProcess (mainExe))
					{
						Log ("[Install Files] Unable to kill main process. The faile update will not continue!");
						throw new Exception ("Failed to kill main process, before file installation!");
					}
				}

				// copy the files into their new destination.
				FileHelper.CopyDirectoryContents (tempPath, currentWorkingDirectory);

			}
			catch (Exception x)
			{
				LogError (x, "Unhandled exception while copying files to bin.");
				return new InstallResult (x);
			}

			// check for files that don't belong
			try
			{
				UpdateMessage = "Finishing update...";

				DirectoryInfo localdir = new DirectoryInfo (currentWorkingDirectory);
				FileInfo[] localFiles = localdir.GetFiles ("*", SearchOption.AllDirectories);

				foreach (var localFile in localFiles)
				{
					// Builds a lowercase path relative to AppDirectory. For example,
					// "<AppDirectory>\Bin\A.dll" becomes "bin\a.dll", which matches only a
					// manifest name that uses the same separator and no leading folder.
					string relativePath = localFile.FullName.ToLowerInvariant ().Replace (currentWorkingDirectory.ToLowerInvariant () + Path.DirectorySeparatorChar, string.Empty);

					// Anything under AppDirectory that isn't in the manifest is deleted, except
					// the log file, which is matched by exact full path.
					if (!update.Files.Any (p => p.Name.ToLowerInvariant () == relativePath) && localFile.FullName != _logPath)
					{
						Log ("Removing obsolete file: " + relativePath);
						File.Delete (localFile.FullName);
					}
				}
			}
			catch (Exception x)
			{
				// A cleanup failure is only logged, and the install still reports success.
				LogError (x);
			}

			try
			{
				// Removing temp is a best-effort step, and it has no effect on the result.
				tempDirectory.Delete (true);

				sw.Stop ();

				Log ("Update completed... Total update time in seconds: {0}", sw.Elapsed.TotalSeconds);
			}
			catch (Exception x)
			{
				LogError (x);
			}

			return new InstallResult { Status = InstallStatus.Successful };
		}

		#region Mac

		/// <summary>
		/// The installed bundle's path. MacDoCheckForUpdates reads its version from it, and
		/// MacDoInstallUpdate deletes it and moves the new bundle here.
		/// </summary>
		public string ExecutablePath {
			get;
			set;
		}

		/// <summary>
		/// The Mac version of CheckForUpdates: it runs MacCheckAndInstall synchronously and turns
		/// task failures into an Error result.
		/// </summary>
		public UpdateCheckResult MacCheckForUpdates (Uri[] hosts, ReleaseTypes preferredReleaseType, ReleaseTypes installedReleaseType, bool checkOnly, bool raiseEvents)
		{
			try
			{
				Task<UpdateCheckResult> t = new Task<UpdateCheckResult> (() => MacCheckAndInstall (hosts, installedReleaseType, preferredReleaseType, checkOnly, raiseEvents));
				t.RunSynchronously ();
				return t.Result;
			}
			catch (Exception x)
			{
				LogError (x, "CheckForUpdates failed, due to a task error.");
				return new UpdateCheckResult
				{
					Error = x,
					Status = UpdateCheckStatus.Error
				};
			}
		}

		/// <summary>
		/// Queues MacCheckAndInstall and returns at once, so results arrive only through events.
		/// </summary>
		public void MacCheckForUpdatesAsync (Uri[] hosts, ReleaseTypes preferredReleaseType, ReleaseTypes installedReleaseType, bool checkOnly, bool raiseEvents)
		{
			try
			{
				Task t = new Task (() => MacCheckAndInstall (hosts, installedReleaseType, preferredReleaseType, checkOnly, raiseEvents));
				t.Start ();
			}
			catch (Exception x)
			{
				LogError (x, "CheckForUpdatesAsync failed, due to a task error.");
				if (raiseEvents)
				{
					RaiseUpdateError (x, null);
				}
			}
		}

		/// <summary>
		/// Follows the same host order, host promotion and event rules as CheckAndInstall, with Mac
		/// check and install calls and a shorter no-update message.
		/// </summary>
		private UpdateCheckResult MacCheckAndInstall (Uri[] hosts, ReleaseTypes installedReleaseType, ReleaseTypes preferredReleaseType, bool checkOnly, bool raiseEvents)
		{
			UpdateCheckResult result = new UpdateCheckResult { Status = UpdateCheckStatus.Error };

			Log ("[CheckAndInstall] Checking for updates from the following hosts: " + string.Join (", ", hosts.Select (p => p.ToString ())) + ". Installed type '" + installedReleaseType + "' and preferred type '" + preferredReleaseType + "'");

			Uri preferredHost = null;
			foreach (var host in hosts)
			{
				Log ("[CheckAndInstall] Trying host: " + host);
				UpdateMessage = "Checking for updates...";
				try
				{
					result = MacDoCheckForUpdates (host, installedReleaseType, preferredReleaseType);
					if (result.Status != UpdateCheckStatus.Error)
					{
						preferredHost = host;
						break;
					}
				}
				catch (Exception x)
				{
					LogError (x, "[CheckAndInstall] Failed to check for updates from host: " + host);
				}
			}

			if (preferredHost != null)
			{
				Log ("[CheckAndInstall] Preferred host determined to be: " + preferredHost);
				hosts = hosts.OrderByDescending (p => p.Equals (preferredHost)).ToArray ();
			}

			switch (result.Status)
			{
				case UpdateCheckStatus.Error:
					LogError (result.Error, "Failed to check for updates!");
					UpdateMessage = "An error occured while connecting to update server.";

					if (raiseEvents)
					{
						RaiseUpdateError (result.Error, null);
					}
					break;
				case UpdateCheckStatus.NoUpdate:
					if (result.Version == null)
					{
						Log ("[CheckAndInstall] Latest version is NULL");
					}
					else
					{
						Log ("[CheckAndInstall] Latest version is release type '{0}' and version '{1}'", result.Version.ReleaseType, result.Version.VersionString);
					}
					Log ("[CheckAndInstall] No update is available.");
					UpdateMessage = "No updates are available.";

					if (raiseEvents)
					{
						RaiseNoUpdateAvailable ();
					}
					break;
				case UpdateCheckStatus.UpdateAvailable:
					if (!checkOnly)
					{
						MacInstallUpdate (hosts, result.Update);
					}
					else if (raiseEvents)
					{
						RaiseUpdateAvailable (result.Update);
					}
					break;
			}

			return result;
		}

		/// <summary>
		/// Tries hosts until one returns a non-Error status, then raises UpdateComplete with
		/// success or failure.
		/// </summary>
		private void MacInstallUpdate (Uri[] hosts, AppUpdate update, bool retry = false)
		{
			try
			{
				Log ("[InstallUpdate] Attempting to installing update from the following hosts: " + string.Join (", ", hosts.Select (p => p.ToString ())));
				InstallResult result = new InstallResult { Status = InstallStatus.Error };

				foreach (var host in hosts) {
					result = MacDoInstallUpdate (host, update, retry);

					if (result.Status != InstallStatus.Error) {
						break;
					}
				}

				if (result.Status != InstallStatus.Successful) {
					RaiseUpdateError (result.Error, update);
				} else {
					RaiseUpdateComplete (update);
				}
			} catch (Exception x) {
				LogError (x, "General error during InstallUpdate!");
				RaiseUpdateError (x, update);
			}
		}

		/// <summary>
		/// Kills every process GetProcesses returns, without waiting. The first Kill that throws
		/// ends the loop, and MacDoInstallUpdate's catch turns that into a failed install.
		/// </summary>
		private static void KillMacProcesses() {
			List<Process> processList = GetProcesses ();
			foreach (Process p in processList) {
				p.Kill ();
			}
		}

		/// <summary>
		/// Downloads one zip holding the whole bundle, unzips it next to the zip, and swaps it in
		/// at ExecutablePath. The URL has no release-type segment, unlike the Windows path.
		/// </summary>
		private InstallResult MacDoInstallUpdate (Uri host, AppUpdate update, bool retry = false)
		{
			string mainExe = update.MainExectuable;
			// MainExectuable is the bundle path set in MacDoCheckForUpdates. For example,
			// "/Applications/Dratavo.app" gives "Dratavo", so "Dratavo.zip" is downloaded and
			// "Dratavo.app" is expected after unzip.
			string appFilename = Path.GetFileNameWithoutExtension (mainExe);
			try {
				Log ("[DoInstallUpdate] Installing update from host: " + host);
				IncrementProgress (1, "Preparing update...");
				Log ("Closing " + mainExe);
				KillMacProcesses ();
			} catch (Exception x) {
				Log ("Error while closing main application");
				return new InstallResult (x);
			}
			IncrementProgress (2, "Downloading update...");
			// The bar is scaled 0–100 so HandleDownloadProgress can write percentages to it
			// directly.
			UpdateProgressMaximum = 100;
			UpdateProgress = 0;
			IsProgressUnknown = false;
			string tempPath = FileHelper.TempPath;
			tempPath = Path.Combine (tempPath, update.Version.ToString ());

			using (WebClientWithTimeout wc = new WebClientWithTimeout (600)) {
				try {
					string zipFilePath = Path.Combine (tempPath, appFilename + ".zip");

					// get the directory name
					string zipFileDirectory = Path.GetDirectoryName (zipFilePath);

					Directory.CreateDirectory (zipFileDirectory);

					Uri url = new Uri (host, update.CurrentVersion + "/" + appFilename + ".zip");
					Log ("Downloading File: {0}", url.ToString ());

					for (int i = 1; i <= 3; i++) {
						if (i > 1) {
							Log ("Waiting 1 second before attempting to re-download file: " + appFilename);
							Thread.Sleep (1000);
						}

						try {
 							wc.DownloadFileCompleted += HandleDownloadComplete;
							wc.DownloadProgressChanged += HandleDownloadProgress;
							// The object is passed as the download's user state. Monitor.Wait
							// releases the lock and blocks until HandleDownloadComplete pulses it.
							// That handler locks the same object, so it can't pulse before this
							// thread is waiting.
							Object mutex = new Object ();
                            lock (mutex)
                            {
                                wc.DownloadFileAsync(url, zipFilePath, mutex);

                                // wait for DownloadFileCompleted to notify
                                Monitor.Wait(mutex);
                            }
						} catch (Exception x) {
							LogError (x, "Failed to download file from '" + url + "' to '" + zipFilePath + "'");
							continue;
						}

						// Completion also fires when a download fails or is cancelled, so the
						// file's presence, not an exception, decides whether to retry.
						if (File.Exists (zipFilePath)) {
							Log ("File successfully downloaded: " + appFilename);
							break;
						} else {
							Log ("File '{0}' not found after downloading to '{1}'", appFilename, zipFilePath);
							continue;
						}
					}
					if (!File.Exists(zipFilePath)) {
						return new InstallResult (new Exception ("ZIP does not exist after downloading: " + appFilename));
					}

					IncrementProgress (3, "Installing update...");

					string appName = Path.Combine (zipFileDirectory, appFilename + ".app");
					// Runs unzip in the zip's folder with the bare name. unzip tries the name with
					// ".zip" added, so the archive found is the one just downloaded. The exit code
					// isn't read; the check for the bundle folder below decides the outcome.
					Terminal ("unzip", "\"" + appFilename + "\"", zipFileDirectory);

					if (!Directory.Exists(appName)) {
						return new InstallResult (new Exception ("Extracted app does not exist"));
					}

					File.Delete (zipFilePath);
					// Directory.Move fails when the target exists, so the old bundle is deleted
					// first.
					if (Directory.Exists (ExecutablePath)) {
						Directory.Delete (ExecutablePath, true);
					}

					Directory.Move (appName, ExecutablePath);
					if (!Directory.Exists (ExecutablePath))
						return new InstallResult { Status = InstallStatus.Error };
					return new InstallResult { Status = InstallStatus.Successful };
				} catch (Exception x) {
					LogError (x, "Unhandled exception while downloading or extracting file: " + appFilename);
					return new InstallResult (x);
				}
			}
		}

		public void HandleDownloadProgress(object sender, DownloadProgressChangedEventArgs e)
		{
			// Copies the percentage onto a bar whose maximum MacDoInstallUpdate set to 100.
			UpdateProgress = e.ProgressPercentage;
		}

		public void HandleDownloadComplete(object sender, AsyncCompletedEventArgs e)
		{
			// Expects UserState to be the object MacDoInstallUpdate is waiting on, and wakes that
			// thread.
			lock (e.UserState) {
				Monitor.Pulse(e.UserState);
			}
		}

		private static void ExtractFolder (string source, string target) {
			// Runs unzip on source in the process's current directory.
			Terminal ("unzip", source);
		}

		/// <summary>
		/// Starts a program without the shell. args is passed as one raw string, so callers quote
		/// paths that contain spaces. By default it waits for exit but never checks the exit code.
		/// </summary>
		private static void Terminal (string process, string args, string workingDir = null, bool wait = true)
		{
			if (workingDir == null) {
				workingDir = Environment.CurrentDirectory;
			}

			Process proc = new Process ();
			proc.StartInfo.FileName = process;
			proc.StartInfo.WorkingDirectory = workingDir;
			proc.StartInfo.Arguments = args;
			proc.StartInfo.UseShellExecute = false;
			proc.Start ();

			if (wait)
				proc.WaitForExit ();
		}

		public Version GetApplicationVersion(string path)
		{
			var contentsPath = Path.Combine (path, "Contents", "Info.plist");
			if (!File.Exists (contentsPath)) {
				Log ("The executable '" + path + "' could not be found");
				return new Version(0,0,0,0);
			}

			Dictionary<string, object> data = Dratavo.UpdateCore.Plist.readPlist (contentsPath);

			// A missing key throws, and MacDoCheckForUpdates turns that into an Error result. A
			// three-part string such as "2.3.1" parses with Revision -1, so it equals a manifest
			// version only if that one also has three parts.
			string version = data ["CFBundleShortVersionString"].ToString();
			return new Version (version);
		}

		public UpdateCheckResult MacDoCheckForUpdates (Uri host, ReleaseTypes installedReleaseType, ReleaseTypes preferredReleaseType) {
			try
			{
				// host must not be null (i.e. we need a valid Uri)
				AppManifest appManifest = GetAppManifest (host);

				if (appManifest == null) {
					throw new Exception ("The app manifest could not be downloaded from: " + host);
				}

				// The manifest's executable path is replaced with the bundle path, which makes the
				// version read and the later install both refer to ExecutablePath.
				appManifest.ExecutableFilename = ExecutablePath;

				//Mac's version
				Version version = GetApplicationVersion (appManifest.ExecutableFilename);

				var bestVersion = DetermineBestVersion (version, installedReleaseType, preferredReleaseType, appManifest.Versions);

				if ((bestVersion == null) || (bestVersion.Version == version)) {
					Log ("[DoCheckForUpdates] No update found for installed version '" + version + "' of release type '" + installedReleaseType + "' with preferred release type '" + preferredReleaseType + "'");

					return new UpdateCheckResult {
						Version = bestVersion,
						Status = UpdateCheckStatus.NoUpdate
					};
				} else {
					// No Update.xml is fetched on Mac. The update is built from the chosen entry's
					// version and release type, plus the bundle path as the main executable.
					AppUpdate update = new AppUpdate();
					update.CurrentVersion = bestVersion.VersionString;
					update.ReleaseType = appManifest.Versions.FirstOrDefault(v => v == bestVersion).ReleaseType;
					update.MainExectuable = appManifest.ExecutableFilename;

					return new UpdateCheckResult {
						Version = bestVersion,
						Update = update,
						Status = UpdateCheckStatus.UpdateAvailable
					};
				}
			} catch (Exception x) {
				LogError (x, "[DoCheckForUpdates] General exception occured.");
				return new UpdateCheckResult {
					Status = UpdateCheckStatus.Error,
					Error = x
				};
			}
		}

		private static List<Process> GetProcesses()
		{
			// Only these process names are candidates. Of those, only processes whose executable
			// path contains "dratavo.app" in any casing are returned, so same-named processes from
			// other bundles are left alone.
			string[] appNames = { "Electron", "Dratavo", "Dratavo Helper" };

			Process[] processes = Process.GetProcesses ();
			List<Process> processList = new List<Process> ();

			foreach (Process p in processes) {
				try {
					if (appNames.Contains (p.ProcessName)) {
						// Reading MainModule can throw for processes this user can't inspect, and
						// the empty catch below skips them.
						if (p.MainModule == null)
							continue;
						var pFilename = p.MainModule.FileName;
						if (pFilename == null)
							continue;
						if (pFilename.ToLowerInvariant ().Contains ("dratavo.app")) {
							processList.Add(p);
						}
				  	}
				} catch {}
			}
			return processList;
		}

		#endregion
	}
}
