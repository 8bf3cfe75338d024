/*
 * Data contract for a command whose payload is a list of invitation entries, serialized under the
 * member name Items.
 */
using static DesktopClient.Network.DesktopCommandNotification;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DesktopClient.Model
{
    [DataContract]
    public class InvitationHistoryDto: BaseCommand
    {
        [DataMember]
        public List<InvitationShowDto> Items{ get; set; }
    }
}
