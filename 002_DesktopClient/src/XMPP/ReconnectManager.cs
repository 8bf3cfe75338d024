using System;
using DesktopClient.Model;

namespace DesktopClient.XMPP
{
    /// <summary>
    /// Logs in again when the connection is lost or a relogin fails, as long as the operator did
    /// not go offline on purpose (ConnectionHelper.ShouldReconnect). Launch arms it once; every
    /// later call does nothing.
    /// </summary>
    public static class ReconnectManager
    {
        /// <summary>
        /// Pause before each new attempt.
        /// </summary>
        public static readonly TimeSpan Delay = TimeSpan.FromSeconds(10);

        private static readonly object SyncRoot = new object();
        private static bool _launched;
        private static bool _pending;

        public static void Launch()
        {
            lock (SyncRoot)
            {
                if (_launched)
                    return;
                _launched = true;
            }

            App.Connection.Disconnected += ScheduleRelogin;
            App.Connection.ReloginFailed += ScheduleRelogin;
        }

        private static void ScheduleRelogin()
        {
            lock (SyncRoot)
            {
                if (_pending)
                    return;
                _pending = true;
            }

            App.Miscalenious.DoOnUIThreadAsync(() => Utils.SetTimeout(Relogin, (int)Delay.TotalMilliseconds));
        }

        private static void Relogin()
        {
            lock (SyncRoot)
                _pending = false;

            if (!App.Connection.ShouldReconnect || App.Connection.IsConnected)
                return;

            Log.Information("ReconnectManager", "Connection lost, logging in again");
            App.Connection.Relogin();
        }
    }
}
