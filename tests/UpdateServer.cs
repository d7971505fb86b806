/*
 * Serves a temporary folder over HTTP on a free loopback port for the tests. A background thread
 * answers each request with the file at the same relative path under Root, or a 404. Publish lays
 * versions out the same way the example's publish command does. Manifest is kept in memory and
 * rewritten to Manifest.xml on every AddVersion. Dispose closes the listener, which ends the
 * serving thread, and deletes Root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Dratavo.UpdaterCore.Tests
{
	/// <summary>
	/// The tests' update server: serves a temporary folder on 127.0.0.1, laid out with the library's publishing calls.
	/// </summary>
	public sealed class UpdateServer : IDisposable
	{
		private readonly HttpListener _listener = new HttpListener();

		public readonly string Root = NewFolder();
		public readonly AppManifest Manifest = new AppManifest { Versions = new List<AppVersion>() };
		public readonly Uri Host;

		public UpdateServer()
		{
			// Port 0 lets the system pick a free port. The probe is stopped so that HttpListener
			// can bind to that port.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Host = new Uri("http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/");
			probe.Stop();
			// HttpListener prefixes must end in "/", which Host already does.
			_listener.Prefixes.Add(Host.ToString());
			_listener.Start();
			// A background thread does not keep the test process alive after the tests finish.
			new Thread(Serve) { IsBackground = true }.Start();
		}

		/// <summary>
		/// The AppDirectory of the tests' throwaway HOME (test.runsettings), created as the installed app has it.
		/// </summary>
		public static string AppDirectory
		{
			get
			{
				string path = UpdateManager.Instance.AppDirectory;
				// The ordinal prefix check stops the tests from deleting files in a real user's
				// application folder.
				if (!path.StartsWith("/tmp/dratavo-updatercore-tests/", StringComparison.Ordinal))
					throw new InvalidOperationException("Run the tests with test.runsettings, not in the user's HOME: " + path);
				Directory.CreateDirectory(path);
				return path;
			}
		}

		public static string NewFolder()
		{
			// The "N" format gives 32 hex digits without hyphens, so each folder name is unique.
			string path = Path.Combine(Path.GetTempPath(), "dratavo-updatercore-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(path);
			return path;
		}

		/// <summary>
		/// Publishes a version whose files are given as name, content, name, content...
		/// </summary>
		public AppUpdate Publish(string version, ReleaseTypes releaseType, params string[] files)
		{
			string source = Path.Combine(Root, "source", version);
			string deploy = Path.Combine(Root, releaseType.ToString(), version);
			Directory.CreateDirectory(source);
			Directory.CreateDirectory(deploy);
			AppUpdate update = new AppUpdate { CurrentVersion = version, ReleaseType = releaseType, MainExectuable = "Dratavo.exe" };
			// The files array must hold an even number of entries. An odd count makes files[i + 1]
			// throw IndexOutOfRangeException.
			for (int i = 0; i < files.Length; i += 2)
			{
				string path = Path.Combine(source, files[i]);
				File.WriteAllText(path, files[i + 1]);
				update.Files.Add(new AppUpdateFile { Name = files[i], Hash = FileHelper.GetFileHash(path) });
				FileHelper.CopyFile(new FileInfo(path), deploy, files[i]);
			}
			update.Serialize(Path.Combine(deploy, "Update.xml"));
			AddVersion(version, releaseType);
			return update;
		}

		public void AddVersion(string version, ReleaseTypes releaseType)
		{
			Manifest.Versions.Add(new AppVersion { VersionString = version, ReleaseType = releaseType });
			// The whole manifest is rewritten each time, so it always lists every version added so
			// far.
			Manifest.Serialize(Path.Combine(Root, "Manifest.xml"));
		}

		private void Serve()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					// GetContext throws once Dispose has closed the listener, which ends this
					// loop.
					context = _listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				string path = Path.Combine(Root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
				if (File.Exists(path))
				{
					byte[] data = File.ReadAllBytes(path);
					context.Response.ContentLength64 = data.Length;
					context.Response.OutputStream.Write(data, 0, data.Length);
				}
				else
				{
					// A missing file is answered with a 404 and an empty body.
					context.Response.StatusCode = 404;
				}
				context.Response.Close();
			}
		}

		public void Dispose()
		{
			_listener.Close();
			// The check keeps a second Dispose from throwing, as happens when a test disposes the
			// server and the fixture disposes it again.
			if (Directory.Exists(Root))
				Directory.Delete(Root, true);
		}
	}
}
