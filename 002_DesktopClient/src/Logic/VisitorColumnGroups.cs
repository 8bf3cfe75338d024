/*
 * Data-contract enum of visitor column groups, VisitorDetails or Single, both serialized as enum
 * members.
 */
using System;
using System.Runtime.Serialization;

namespace DesktopClient.Logic
{
    [DataContract]
    public enum VisitorColumnGroups
    {
        [EnumMember]
        VisitorDetails,

        [EnumMember]
        Single
    }
}
