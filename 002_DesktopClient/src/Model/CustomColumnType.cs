/*
 * Serializable custom column types with explicit values 0, 2 and 8 for String, Date and Url.
 */
using System.Runtime.Serialization;

namespace DesktopClient.Model
{
    [DataContract]
    public enum CustomColumnType
    {
        [EnumMember]
        String = 0,

        [EnumMember]
        Date = 2,

        [EnumMember]
        Url = 8
    }
}
