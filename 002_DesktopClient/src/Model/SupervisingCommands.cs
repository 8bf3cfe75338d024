/*
 * Serializable supervision commands Subscribe, Unscribe, Data and SupervisorComment, all marked
 * EnumMember.
 */
using System.Runtime.Serialization;

namespace DesktopClient.Model {
    [DataContract]
    public enum SupervisingCommands {
        [EnumMember]
        Subscribe,

        [EnumMember]
        Unscribe,

        [EnumMember]
        Data,
        
        [EnumMember]
        SupervisorComment
    }
}
