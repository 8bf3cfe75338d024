/*
 * Serializable redirect statuses Request, Notify, Fail and Ok, each marked EnumMember.
 */
using System.Runtime.Serialization;


namespace DesktopClient.Network
{
    [DataContract]
    public enum RedirectStatus
    {
        [EnumMember]
        Request,
        [EnumMember]
        Notify,
        [EnumMember]
        Fail,
        [EnumMember]
        Ok
    }
}
