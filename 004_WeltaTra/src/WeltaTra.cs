using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;

namespace WeltaTra
{
	/// <summary>
	/// The updater, a Windows service named UpdateConfig.UpdaterServiceName ("WeltaTra" plus the
	/// install's prefix). It runs an update pass on start and then every UpdateCheckInterval
	/// minutes from update.config: the client writes 1 for the test server and 30 otherwise, and
	/// 30 is used while the file has none.
	/// </summary>
	public class WeltaTra : ServiceBase
	{
		private const int DefaultCheckIntervalMinutes = 30;

		private readonly ManualResetEvent _stopping = new ManualResetEvent(false);
		private Thread _worker;

		public WeltaTra()
		{
			ServiceName = UpdateConfig.UpdaterServiceName;
		}

		public static void Main()
		{
			Run(new WeltaTra());
		}

		protected override void OnStart(string[] args)
		{
			_stopping.Reset();
			_worker = new Thread(CheckForUpdates) { IsBackground = true, Name = "Update check" };
			_worker.Start();
		}

		protected override void OnStop()
		{
			_stopping.Set();
			_worker.Join();
		}

		private void CheckForUpdates()
		{
			do
			{
				Updater.Check();
			}
			while (!_stopping.WaitOne(TimeSpan.FromMinutes(UpdateConfig.Read().UpdateCheckInterval ?? DefaultCheckIntervalMinutes)));
		}

		/// <summary>
		/// Writes an entry to the event log, with the service name as its source. Returns false when
		/// it was not written, e.g. for a text longer than the event log takes. sendReport marks the
		/// entries worth reporting (false for the chatty ones); no report address is known, so every
		/// entry only goes to the event log.
		/// </summary>
		public static bool LogEvent(string message, EventLogEntryType type, bool sendReport)
		{
			try
			{
				EventLog.WriteEntry(UpdateConfig.UpdaterServiceName, message, type);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
