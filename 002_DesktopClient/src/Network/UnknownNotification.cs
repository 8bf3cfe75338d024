/*
 * Notification that keeps the raw packet XML it came with.
 */
using System.Runtime.Serialization;

namespace DesktopClient.Network
{
    public class UnknownNotification : BaseNotification
    {
        [DataMember]
        public string PacketXml;

        /// <summary>
        /// Appends the XML after the base text and a dashed separator line.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}\n\n-----------------------------------\n{1}",
                base.ToString(),
                PacketXml);
        }
    }
}
