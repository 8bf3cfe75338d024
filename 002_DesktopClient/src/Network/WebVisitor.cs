/*
 * Describes one web visitor as a data contract and serializes it through App.Serialization, either
 * as lowercased text or as gzip-compressed bytes. Only fields marked DataMember travel. Jid and
 * Messages are left out, so Deserialize rebuilds Jid from Id and leaves Messages unset, and
 * HasChanges is excluded explicitly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Coversant.SoapBox.Base;
using DesktopClient.Model;

namespace DesktopClient.Network
{
    [DataContract]
    public class WebVisitor
    {
        /// <summary>
        /// Not part of the contract; after Deserialize it is recreated from Id, so Id and Jid
        /// describe the same visitor.
        /// </summary>
        public JabberID Jid;

        [DataMember]
        public string Id;

        [DataMember]
        public DateTime LastUpdate;

        /// <summary>
        /// Also outside the contract, so Deserialize does not restore it.
        /// </summary>
        public IEnumerable<BaseNotification> Messages;

        [DataMember]
        public VisitorState ChatState;

        [DataMember]
        public string Name;

        [DataMember]
        public InviteState InviteState;

        [DataMember]
        public string Ip;

        [DataMember]
        public string CurrentOperator;

        [DataMember]
        public string CurrentOperatorDisplayText;

        [DataMember]
        public string Os;

        [DataMember]
        public string BrowserName;

        [DataMember]
        public string BrowserType;

        [DataMember]
        public string BrowserVersion;

        [DataMember]
        public string CurrentUrl;

        [DataMember]
        public string CurrentPageTitle;

        [DataMember]
        public string Referrer;

        [DataMember]
        public string CountryCode;

        [DataMember]
        public string City_en;

        [DataMember]
        public string City_ru;

        [DataMember]
        public string Country_en;

        [DataMember]
        public string Country_ru;

        [DataMember]
        public string RegionEn;

        [DataMember]
        public string RegionRu;

        [DataMember]
        public string CustomName;

        [DataMember]
        public string Organization;

        [DataMember]
        public int viewedPages;

        [DataMember]
        public int Visits;

        [DataMember]
        public TimeSpan TimeOnSite;

        [DataMember]
        public string Trigger;

        [DataMember]
        public string OperatorDisplayName;

        [DataMember]
        public int CompanyId;

        [DataMember]
        public List<CustomColumn> CustomFields;

        /// <summary>
        /// A local flag only; it never appears in serialized data.
        /// </summary>
        [IgnoreDataMember]
        public bool HasChanges;

        public WebVisitor()
        {
        }

        /// <summary>
        /// Lowercases the whole serialized output, names and values alike, giving a
        /// case-insensitive text form of the visitor.
        /// </summary>
        public string SerializeToLowercaseString()
        {
            return App.Serialization.Serialize(this, true).ToLowerInvariant();
        }

        /// <summary>
        /// Returns null when the bytes yield nothing or a non-WebVisitor object, through the as
        /// cast; otherwise Jid is built from Id, so Id must hold a value JabberID accepts.
        /// </summary>
        public static WebVisitor Deserialize(byte[] bytes)
        {
            var visitor = App.Serialization.GzipDeserialize(typeof (WebVisitor), bytes, true) as WebVisitor;

            if (visitor == null)
                return null;

            visitor.Jid = new JabberID(visitor.Id);

            return visitor;
        }

        public byte[] BinarySerialize()
        {
            // Uses the same type and flag as Deserialize, so the two round-trip.
            return App.Serialization.GzipSerialize(typeof (WebVisitor), this, true);
        }
    }
}
