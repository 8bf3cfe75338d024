using System;

namespace DesktopClient.Model
{
    /// <summary>
    /// Thrown when a network operation finds the connection gone.
    /// </summary>
    public class NotConnectedException : Exception
    {
        public NotConnectedException(string message)
            : base(message)
        {
        }
    }
}
