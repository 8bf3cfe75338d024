namespace DesktopClient.Model
{
    /// <summary>
    /// Connecting and Offline come after the presence states, so Online, Away and Dnd are 0, 1 and
    /// 2.
    /// </summary>
    public enum OnlineState
    {
        /// <summary>
        /// Supervisor online - is available for redirecting
        /// </summary>
        Online,

        /// <summary>
        /// Supervisor away - for automatic message handling
        /// </summary>
        Away,

        /// <summary>
        /// Supervisor dnd - to disable automatic message handling
        /// </summary>
        Dnd,

        /// <summary>
        /// Connection in progress
        /// </summary>
        Connecting,

        /// <summary>
        /// Offline
        /// </summary>
        Offline
    }
}
