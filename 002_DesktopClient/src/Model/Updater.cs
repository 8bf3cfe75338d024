/*
 * Checks a remote version document and, if a newer build exists, downloads and launches an
 * updater. CheckUpdatesAsync downloads the document, compares its versions with App.Version,
 * builds a download path with AddVersionInfo, and picks one of two paths. GetQuickUpdate downloads
 * silently and records the file in App.Settings. GetCriticalUpdate closes the windows, shows a
 * progress dialog and runs the updater through StartUpdater. CheckUpdateEveryPeriod repeats the
 * check on a DispatcherTimer.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using DesktopClient.Logic;
using DesktopClient.View;
using DesktopClient.XMPP;

namespace DesktopClient.Model
{
	/// <summary>
	/// Checks for updates
	/// </summary>
	public class Updater
	{
		#region Public Methods
        /// <summary>
        /// Checks for updates.
        /// </summary>
        public static void CheckUpdatesAsync()
        {

            WebClient client = GetWebClient();
            client.DownloadStringCompleted += (obj, args) =>
            {
                // The Error test comes first, so Result is read only when the download succeeded.
                if (args.Error != null || String.IsNullOrEmpty(args.Result))
                {
                    Log.Warning(args.Error, "Update check failed");
                    return;
                }

                try
                {
                    // The root element must be named Version and carry Current, Minimum and
                    // Critical attributes; a missing one fails here and is handled by the catch
                    // below.
                    XElement version = XDocument.Parse(args.Result).Element("Version");
                    Version current = Version.Parse(version.Attribute("Current").Value);
                    Version minimum = Version.Parse(version.Attribute("Minimum").Value);
                    Version critical = Version.Parse(version.Attribute("Critical").Value);

                    Version appVersion = App.Version;

                    Log.Warning("Updater", String.Format("App={0} Currrent={1}, Min={2} Critical={3}",
                                                           appVersion, current, minimum, critical));

                    // With app 1.2 and Current 1.3, the code continues; with app 1.3 it stops,
                    // because nothing newer is offered.
                    if (current <= appVersion)
                        return;

                    // determine where to look for update
                    string path;
                    // Minimum picks which package to fetch, while Critical below picks how it is
                    // fetched; the two are decided separately. For app 1.2, Minimum 1.1 and
                    // Critical 1.3, the quick package is fetched by the critical route.
                    if (appVersion >= minimum)
                        path = version.Attribute("QuickUpdatePath").Value;
                    else
                        path = version.Attribute("FullUpdatePath").Value;

                    // Add info about version so we know what updates to return.                    
                    path = AddVersionInfo(path);

                    if (appVersion >= critical)
                        GetQuickUpdate(path);
                    else
                        GetCriticalUpdate(path);
                }
                catch (Exception e)
                {
                    ExceptionManager.Error(e, "Updater", "Error while parsing version.xml");
                }
            };
			
            // The UpdateInfo entry is a format string; the channel fills its {0} placeholder in
            // the request below.
            Log.Warning("Updater", "Check news updates at "+ App.Connection.Nx[NxService.UpdateInfo] + " with channel " + App.WhiteLabel.Channel);

            client.DownloadStringAsync(new Uri(string.Format(App.Connection.Nx[NxService.UpdateInfo], App.WhiteLabel.Channel)));
        }

        #endregion

		#region Private Methods

        private static string AddVersionInfo(string path)
        {
            // "u" becomes "u?" and "u?c=1" becomes "u?c=1&", so the appended values always follow
            // a valid separator.
            if (path.Contains("?"))
                path += "&";
            else
                path += "?";

            path += String.Join("&", App.Connection.LastUsedLogin, App.Version.ToString());

            return path;
        }

		private static WebClient GetWebClient()
		{
			return App.Connection.CreateWebClient ();
		}
		
		#endregion
		
		#region Static methods
		
		/// <summary>
		/// Used for major versions. Will always ask if you want to update.
		/// </summary>
		/// <param name="url">url to download file from</param>
		public static void GetCriticalUpdate(string url)
		{
			// A download already finished by GetQuickUpdate, with its file still on disk, is not
			// fetched again.
			if (App.Settings.UpdateDownloaded && File.Exists(App.Settings.UpdateFile))
			{
				Log.Warning("Updater", String.Format("Update found and already downloaded: {0}", url));
				return;
			}
			
			Log.Warning("Critical update found, closing all windows");
			
			// Close all windows
			DesktopApplication.Current.CloseWindows();
			
			// Show popup window
			Messages.Exclamation (GetString.Get ("msg_newVersion"), GetString.Get ("msg_newVersionTitle"), null);
			
		
			// Download new version
			string file;
			file = CreateUpdaterFile ();
			WebClient client = GetWebClient();
			// The completion handler closes this dialog, which ends the modal ShowDialog call at
			// the end of this method.
			ProgressWindow progress = new ProgressWindow();
			client.DownloadFileCompleted += (obj, args) =>
			{
				progress.Close ();
				// Throw exception if error    
				if (args.Error != null)
				{
					ExceptionManager.Show (args.Error, true);
					// A failed critical download ends the application, because its windows have
					// already been closed.
					Application.Current.Shutdown ();
					return;
				}

				Log.Warning("Updater", "Updater download complete");
				StartUpdater (file);
			};
		
			Log.Warning ("Updater", String.Format ("Downloading {0}", url));
			client.DownloadProgressChanged += (obj, args) =>
			{
				progress.Progress = args.ProgressPercentage;
			};
			client.DownloadFileAsync(new Uri(url), file);
			// ShowDialog is called after the download starts and blocks until the completion
			// handler closes it; its message loop keeps the progress events flowing.
			progress.ShowDialog ();
		}

		public static void GetQuickUpdate(string url)
		{
			// Don't download if already downloaded
			if (App.Settings.UpdateDownloaded && File.Exists(App.Settings.UpdateFile))
			{
				Log.Warning ("Updater", String.Format ("Update found and already downloaded: {0}", url));
				return;
			}

			Log.Warning("Updater", String.Format ("Update found, downloading {0}", url));

			// Download update silently if needed
			string file;
			file = CreateUpdaterFile ();
			if (file == null)
				return;
				
			WebClient client = GetWebClient ();
			client.DownloadFileCompleted += (obj, args) =>
			{
				if (args.Error != null)
				{
					Log.Warning (args.Error, "Updater", "Updater download failed");
					return;
				}
			
				Log.Warning("Updater", String.Format ("Updater download complete"));
				// The flag and path let later checks skip the download; they are saved only when
				// StartUpdater runs.
				App.Settings.UpdateDownloaded = true;
				App.Settings.UpdateFile = file;
			};

			client.DownloadFileAsync(new Uri(url), file);
		}		
			
		private static string CreateUpdaterFile()
		{
			string tempFile = Path.GetRandomFileName ();
			// Each call makes a new randomly named folder in the temp directory, so earlier
			// downloads are not overwritten. Only the folder is created, not the file.
			Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), tempFile));
			return Path.Combine (Path.GetTempPath (), tempFile, App.WhiteLabel.Updater);
		}

		public static void StartUpdater(string file)
		{
			// The flag is cleared and saved before launch, so a restart does not reuse this
			// downloaded file.
			App.Settings.UpdateDownloaded = false;
			App.Settings.Save ();
			
			Log.Warning("Updater", "Shutting down for update");		
			try
			{
				// Start updater with admin rights!
				Process.Start(file, "/update");
				// The process exits right after starting the updater, so the updater can replace
				// the running files.
				Environment.Exit (0);
			} catch (Win32Exception e)
			{
				// If aborted by the user - restart application
				if (e.NativeErrorCode == 1223)
					App.Restart ();
			}

		}
		
		/// <summary>
		/// Check for updates every period, and runs immediately if true
		/// </summary>
		/// <param name="period"></param>
		/// <param name="immediateCheck"></param>
		public static void CheckUpdateEveryPeriod(TimeSpan period, bool immediateCheck) 
		{
			try
			{
				DispatcherTimer timer = new DispatcherTimer();
				timer.Interval = period;
				// The first tick comes one period after Start; the immediateCheck flag covers the
				// check at startup.
				timer.Tick += (param0, param1) =>
				{
					CheckUpdatesAsync();
				};
				timer.Start();
	
	
				if (immediateCheck)
					CheckUpdatesAsync ();
			} catch (Exception e)
			{
				Log.Error (e, "Updater", "Error while starting update checker");
			}
		}
		
		#endregion
	}
}
