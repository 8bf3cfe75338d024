using System.Runtime.Serialization;

namespace DesktopClient.Model
{
    /// <summary>
    /// Состояния приглашения
    /// </summary>    
    [DataContract]
    public enum InviteState {
        /// <summary>
        /// NotInitialized is 0, the default of an unset field, and differs from None, which means
        /// nothing was invited.
        /// </summary>
        [EnumMember]
        [EnumDescription("empty")]
        NotInitialized,

        /// <summary>
        /// Ничего не пригашено
        /// </summary>
        [EnumDescription("inviteState_None")]
        [EnumMember]
        None,
        /// <summary>
        /// Пользователь пригашен
        /// </summary>
        [EnumMember]
        [EnumDescription("inviteState_Invited")]
        Received,

        /// <summary>
        /// Пользователь принял приглашение
        /// </summary>
        [EnumMember]
        [EnumDescription("inviteState_Accepted")]
        Accepted,
        /// <summary>
        /// Пользователь отклонил приглашение
        /// </summary>
        [EnumDescription("inviteState_Rejected")]
        [EnumMember]
        Rejected
    }
}
