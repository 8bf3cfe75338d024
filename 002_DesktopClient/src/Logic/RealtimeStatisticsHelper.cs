using System;
using System.ComponentModel;
using System.Threading;
using DesktopClient.Model;
using DesktopClient.XMPP;

namespace DesktopClient.Logic
{
    /// <summary>
    /// The operator's realtime statistics behind App.RealtimeStatistics, read from the
    /// rt/stats service. Setting Signal (after a login, after each message sent) asks for a
    /// fresh read; without it the figures are read every five minutes while logged in.
    /// </summary>
    public class RealtimeStatisticsHelper : INotifyPropertyChanged
    {
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Reads that follow each other closer than this are put off, so a burst of sent
        /// messages costs one request.
        /// </summary>
        private static readonly TimeSpan MinimalInterval = TimeSpan.FromSeconds(10);

        public readonly AutoResetEvent Signal = new AutoResetEvent(false);

        private RealtimeStatisticsData _data;
        private Thread _thread;

        /// <summary>
        /// The last figures read; null until the first read succeeds.
        /// </summary>
        public RealtimeStatisticsData Data
        {
            get { return _data; }
            private set
            {
                _data = value;
                var handler = PropertyChanged;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs("Data"));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Starts the background reader once.
        /// </summary>
        public void Initialize()
        {
            if (_thread != null)
            {
                return;
            }

            _thread = new Thread(Run) { IsBackground = true, Name = "Realtime statistics" };
            _thread.Start();
        }

        private void Run()
        {
            while (true)
            {
                Signal.WaitOne(RefreshInterval);
                if (!App.LoggedIn || !App.Connection.IsConnected)
                {
                    continue;
                }

                Refresh();
                Thread.Sleep(MinimalInterval);
            }
        }

        private void Refresh()
        {
            try
            {
                // The hours parameter is the operator's offset from UTC, so that "day" is the
                // operator's own day.
                var hours = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalHours;
                var url = string.Format(App.Connection.Nx[NxService.RealtimeStatistics], App.Connection.UserLogin, hours);
                string json;
                using (var client = App.Connection.CreateWebClient())
                {
                    json = client.DownloadString(url);
                }

                var data = App.Serialization.Deserialize(json, (RealtimeStatisticsData)null, true);
                if (data != null)
                {
                    App.Miscalenious.DoOnUIThreadAsync(() => Data = data);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "RealtimeStatisticsHelper", "Cannot read realtime statistics");
            }
        }
    }
}
