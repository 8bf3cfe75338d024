using System.Runtime.Serialization;

namespace DesktopClient.Model {
    /// <summary>
    /// Состояние посетителя
    /// </summary>       
    [DataContract]
    public enum VisitorState {
        /// <summary> онлайн, но тыриться в лейбаут</summary>
        [EnumMember]
        [EnumDescription("status_Online")]
        Browse = 2,
        /// <summary> не в лейбаут</summary>
        [EnumMember]
        [EnumDescription("status_Offline")]
        Offline = 4,
        /// <summary> недоступен</summary>
        [EnumDescription("status_Busy")]
        [EnumMember]
        Busy = 3,
        /// <summary> онлайн, тыриться в чат</summary>
        [EnumMember]
        [EnumDescription("status_Chat")]
        Chat = 1
    }
}
