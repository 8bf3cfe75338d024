/*
 * Checks a remote XML feed for newer versions of the application, downloads and unpacks the
 * eligible updates in parallel, and installs the result as a new versioned folder that the updater
 * service is then pointed at and restarted from. Check drives one shared instance: _check reads
 * the current version, GetLastVersion fills _updates and returns the highest target, then _Upload,
 * PrepareSingleUpdate, ReleaseVersion, ChangeServiceBinaryPath and RestartService run in that
 * order. The static DirectoryUpdate set in _Upload is read by the download tasks and by the copy
 * and release steps, so they depend on it being set first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace WeltaTra
{
	public class Updater
	{
		public static readonly string Id = Guid.NewGuid().ToString();

		private static string DirectoryUpdate;
		/// <summary>
		/// Folder of the running assembly; it is copied in full as the base of each new version in
		/// PrepareSingleUpdate.
		/// </summary>
		private static readonly string DirectoryApplication = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		/// <summary>
		/// One shared instance, so Status and _updates persist across Check calls.
		/// </summary>
		private readonly static Updater Instance = new Updater();

		private UpdateStatus Status;
		public static bool LogEvent(string message, EventLogEntryType type = EventLogEntryType.Information, bool sendReport = true)
		{
			return WeltaTra.LogEvent(message, type, sendReport);
		}

		private List<UpdateItem> _updates = new List<UpdateItem>();

		public static Version _current;

		/// <summary>
		/// Any exception from the update run is logged here and not passed to the caller.
		/// </summary>
		public static void Check()
		{
			try
			{
				Instance._check();
			}
			catch (Exception e)
			{
				LogEvent("Error " + e, EventLogEntryType.Error);
			}

		}

		private void _check()
		{
			// Runs before the version check, so the launcher in BaseDir is refreshed from the
			// current version folder even when no update follows.
			CopyLauncher();

			LogEvent("Checking BaseDir=" + UpdateConfig.BaseDir + " UpdaterServiceName=" + UpdateConfig.UpdaterServiceName);

			if (Status != UpdateStatus.None)
			{
				LogEvent("Update already in progress", EventLogEntryType.Warning);
				return;
			}
			_current = UpdateConfig.CurrentVersion;
			var last = GetLastVersion(_current);
			if (last == null || _current == null)
			{
				LogEvent($"Update cannot proceed: can't determine version: CurrentVersion={_current}, LastVersion={last}", EventLogEntryType.Warning);
				return;
			}
			// An update runs only when the current version is lower and VersionExists reports
			// false for the target; e.g. current 1.2 and last 1.4 with no 1.4 present leads to an
			// install.
			if (_current < last && !UpdateConfig.VersionExists(last))
			{

				try
				{
					LogEvent($"Updating from {_current} to {last}");
					_Upload(last);
					PrepareSingleUpdate();
					ReleaseVersion(last);
					ChangeServiceBinaryPath(last);
					RestartService();

				}
				catch (Exception e)
				{
					LogEvent("Error while calling _Upload(): " + e, EventLogEntryType.Error);
				}
				// Reset whether the steps succeeded or threw, so a failed run does not block later
				// checks.
				Status = UpdateStatus.None;
			}
			else
			{
				LogEvent("Application is up-to-date", EventLogEntryType.Information, false);
			}

		}

		private void ChangeServiceBinaryPath(Version last)
		{
			// Builds BaseDir\<version>\<UpdaterServiceFile>.exe; the quotes added below keep a
			// path containing spaces as one executable path.
			var newPath = Path.Combine(UpdateConfig.BaseDir, last.ToString(), $"{UpdateConfig.UpdaterServiceFile}.exe");

			ServiceInstaller.ChangeServicePath(UpdateConfig.UpdaterServiceName, $"\"{newPath}\"");
		}

		/// <summary>
		/// The name is embedded in a cmd.exe command line, so names with quotes or shell
		/// metacharacters are refused; '&amp;' runs the start even if the stop fails, and the
		/// process is not waited on.
		/// </summary>
		private static void RestartService()
		{
			var serviceName = UpdateConfig.UpdaterServiceName;
			if (serviceName != null && serviceName.IndexOfAny(new[] { '"', '%', '^', '&', '|', '<', '>', '\r', '\n' }) >= 0)
			{
				LogEvent("Service name contains invalid characters, restart skipped", EventLogEntryType.Error);
				return;
			}
			var stopCommand = $"net stop \"{serviceName}\" & net start \"{serviceName}\"";
			var psi = new ProcessStartInfo("cmd.exe", $"/C {stopCommand}") { CreateNoWindow = true };
			Process.Start(psi);
		}

		void _Upload(Version last)
		{
			var config = UpdateConfig.Read();
			// Staging folder BaseDir\Temp\<version>\, with a trailing backslash.
			DirectoryUpdate = Path.Combine(UpdateConfig.BaseDir, "Temp", last.ToString()) + '\\';
			LogEvent("Update found on channel " + config.Channel + ". Creating update directory " + DirectoryUpdate);
			EnsureDirectory(DirectoryUpdate);
			LogEvent("Found following updates: " + _updates.Aggregate("\n", (c, s) => c + "\n\t" + s.Url) + "\n for version " + _current);

			// Drops updates whose target is not above the current version.
			_updates = _updates.Where(c => c.To > _current).ToList();
			LogEvent("Next updates are to be installed: " + _updates.Aggregate("\n", (c, s) => c + "\n\t" + s.Url));
			Status = UpdateStatus.DownloadingUpdate;

			LogEvent($"Starting downloading. UseProxy:{config.UseProxy}, ProxyServer:{config.ProxyServer}, ProxyPort{config.ProxyPort}");
			// Each item downloads on its own task and WaitAll blocks until all finish; failures
			// are stored on the item rather than thrown, so the Ok check below decides the
			// outcome.
			Task.WaitAll(_updates.Select(item => Task.Factory.StartNew(DownloadUpdate, item)).ToArray());
			if (!_updates.All(c => c.Ok))
			{
				var allUpdates = _updates.Where(c => !c.Ok).Aggregate("\n",
						 (c, s) => c + "\n\t" + s.Url + ": " + s.Exception.Message);
				throw new Exception("Update failed to install: " + allUpdates);
			}
			var allDlowmaded = _updates.Aggregate("\n", (c, s) => c + "\n\t" + s.Url);
			LogEvent("Update to be installed: " + allDlowmaded);
		}


		/// <summary>
		/// Copies the running application into staging, then overlays each update in ascending From
		/// order so later updates overwrite earlier files; each update's subfolder is removed after
		/// merging. On failure staging is deleted and the exception rethrown.
		/// </summary>
		private void PrepareSingleUpdate()
		{
			Status = UpdateStatus.CopyingFiles;
			try
			{
				//Создаём папку обновления
				CopyDirectory(DirectoryApplication, DirectoryUpdate);

				foreach (var update in _updates.OrderBy(c => c.From).ToList())
				{
					CopyDirectory(update.Directory, DirectoryUpdate);
					DeleteDirectory(update.Directory);
				}
			}
			catch (Exception e)
			{
				Directory.Delete(DirectoryUpdate, true);
				LogEvent("PrepareSignleUpdate failure\n\n" + e);
				throw;
			}
		}
		/// <summary>
		/// Moving staging to BaseDir\&lt;version&gt; makes it the installed copy; Directory.Move
		/// throws if that folder already exists.
		/// </summary>
		void ReleaseVersion(Version version)
		{
			Directory.Move(DirectoryUpdate, Path.Combine(UpdateConfig.BaseDir, version.ToString()));
			CopyLauncher();
		}
		/// <summary>
		/// Recreates every subfolder, then copies every file with overwrite, mapping paths by
		/// replacing the sourcePath text with destinationPath. Skip entries are lowercased and
		/// matched as prefixes of the lowercased full path, so they must be full paths.
		/// </summary>
		private static void CopyDirectory(string sourcePath, string destinationPath,
			IEnumerable<string> directoriesToSkip = null)
		{
			var directoriesToSkipList = directoriesToSkip == null
				? new List<string>()
				: directoriesToSkip.Select(c => c.ToLower()).ToList();

			foreach (var path in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
			{
				var lowercase = path.ToLower();
				if (!directoriesToSkipList.Any(lowercase.StartsWith))
				{
					Directory.CreateDirectory(path.Replace(sourcePath, destinationPath));
				}
			}

			foreach (var path in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
			{
				var lowercase = path.ToLower();
				if (!directoriesToSkipList.Any(lowercase.StartsWith))
				{
					File.Copy(path, path.Replace(sourcePath, destinationPath), true);
				}
			}
		}

		/// <summary>
		/// Copies the legacy launcher from the current version folder to BaseDir under the launcher
		/// executable name; a missing source or any error is silently ignored.
		/// </summary>
		private void CopyLauncher()
		{
			try
			{
				var launcherSource = Path.Combine(UpdateConfig.BaseDir, UpdateConfig.CurrentVersion.ToString(), UpdateConfig.LauncherLegacyName);
				if (!File.Exists(launcherSource))
					return;
				var launcherDestination = Path.Combine(UpdateConfig.BaseDir, UpdateConfig.LauncherExecutable);

				File.Copy(launcherSource, launcherDestination, true);

			}
			catch (Exception)
			{ }
		}

		/// <summary>
		/// Each item gets a fresh Update&lt;From&gt;-&lt;To&gt; folder inside staging, where
		/// update.zip is downloaded, extracted in place and deleted; Ok is set only after all of
		/// that succeeds, otherwise the exception is kept for _Upload.
		/// </summary>
		private void DownloadUpdate(object parameter)
		{
			var item = (UpdateItem)parameter;
			try
			{
				item.Directory = Path.Combine(DirectoryUpdate, $"Update{item.From}-{item.To}");
				LogEvent("Creating directory " + item.Directory, EventLogEntryType.Information, false);
				EnsureDirectory(item.Directory, true);
				var filename = Path.Combine(item.Directory, "update.zip");
				var config = UpdateConfig.Read();
				var client = config.GetWebClient();
				client.DownloadFile(item.Url, filename);

				LogEvent("File downloaded: " + filename, EventLogEntryType.Information, false);
				ZipHelper.DecompressToDirectory(filename, item.Directory);
				LogEvent("File extacated: " + filename, EventLogEntryType.Information, false);
				File.Delete(filename);
				item.Ok = true;

			}
			catch (Exception e)
			{
				item.Exception = e;
				LogEvent("Update failed: " + e, EventLogEntryType.Error);
			}

		}

		/// <summary>
		/// Chooses the feed URL by channel, replaces _updates with the feed's Update entries whose
		/// Min is at most the current version, and returns the highest To. E.g. entries 1.0→1.1
		/// (Min 1.0) and 1.1→1.2 (Min 1.1) with current 1.0 keep only the first and return 1.1.
		/// Returns null when none qualify or any step throws.
		/// </summary>
		private Version GetLastVersion(Version current)
		{
			var config = UpdateConfig.Read();
			try
			{
				var channel = config.Channel;

				LogEvent($"GetLastVersion({current}) - channel={channel}", EventLogEntryType.Information, false);

				String xmlStr;
				using (var webClient = config.GetWebClient())
				{
					var url = channel == "test"
						? $"http://test-updates.example/updates/{UpdateConfig.ApplicationName.ToLower()}.xml"
						: "http://updates.example/version?channel={0}";
					xmlStr = webClient.DownloadString(new Uri(string.Format(url, channel)));
					LogEvent("Received xml " + xmlStr, EventLogEntryType.Information, false);
				}

				var xml = System.Xml.Linq.XDocument.Parse(xmlStr);

				_updates = xml
					.Element("Version")
					.Elements("Update")
					.Select(c => new UpdateItem
					{
						From = Version.Parse(c.Attribute("From").Value),
						To = Version.Parse(c.Attribute("To").Value),
						Min = getMinVersion(c),
						Url = new Uri(c.Attribute("Path").Value, UriKind.Absolute)
					})
				.Where(c => current == null || current >= c.Min)
				.ToList();

				if (!_updates.Any())
				{
					LogEvent("No eligible update found", EventLogEntryType.Information, false);
					return null;
				}

				var lastVersion = _updates.Select(c => c.To).Max();
				if (lastVersion == null)
				{
					LogEvent($"GetLastVersion returns null for channel {channel}. Xml: {xmlStr}", EventLogEntryType.Warning);
				}
				else
				{
					LogEvent($"GetLastVersion found max version for channel {channel}. Version = {lastVersion}", EventLogEntryType.Warning);
				}
				return lastVersion;
			}
			catch (Exception e)
			{
				// When the detailed log call returns false, it retries with just the exception
				// message.
				if (!LogEvent($"Error while receiving last version from channel {config.Channel}: {e}", EventLogEntryType.Error))
				{
					LogEvent($"Error while receiving last version from channel {config.Channel} - {e.Message}", EventLogEntryType.Error);
				}

				return null;
			}
		}

		/// <summary>
		/// A missing or unparsable Min attribute falls back to 1.0, so such entries pass for any
		/// current version of at least 1.0.
		/// </summary>
		private Version getMinVersion(System.Xml.Linq.XElement element)
		{
			try
			{
				return Version.Parse(element.Attribute("Min").Value);
			}
			catch (Exception)
			{
				return new Version(1, 0);
			}
		}

		private void DeleteDirectory(string path)
		{
			if (Directory.Exists(path))
			{
				Directory.Delete(path, true);
			}
		}
		/// <summary>
		/// With clean set, any existing folder is deleted first so the folder starts empty.
		/// </summary>
		private void EnsureDirectory(string path, bool clean = false)
		{
			if (clean)
				DeleteDirectory(path);
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}
		}

		/// <summary>
		/// One feed entry; Directory, Ok and Exception are filled in by DownloadUpdate.
		/// </summary>
		private class UpdateItem
		{
			public Version From;
			public Version To;
			public Version Min = new Version(1, 0);
			public Uri Url;
			public bool Ok;
			public Exception Exception;
			public string Directory;
		}
	}

	internal enum UpdateStatus
	{
		None,
		DownloadingUpdate,
		CopyingFiles,
		WaitingForProgramToClose,
		ApplyingUpdate,
		Error
	}
}
