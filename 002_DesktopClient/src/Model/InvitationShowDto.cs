/*
 * Data contract for one invitation entry, mapped to the lowercase wire names shown; Accepted is
 * nullable, so an absent value deserializes as null rather than false.
 */
using System.Runtime.Serialization;

namespace DesktopClient.Model
{
    [DataContract]
    public class InvitationShowDto
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "kind")]
        public string Kind { get; set; }

        [DataMember(Name = "time")]
        public double Time { get; set; }

        [DataMember(Name = "accepted")]
        public bool? Accepted { get; set; }

        [DataMember(Name = "text")]
        public string Text { get; set; }
    }
}
