/*
 * Defines the chat packet used by the client, which carries more than a plain chat body: a message
 * guid, a send time, a content type, an operator display name, a correction id, an invitation
 * list, a first message and a receipt request. SetProperties reads these from a received message
 * element, and GetProperties writes them onto an outgoing one. The content attribute maps to
 * RhMessageType after dashes are removed. RhFileMessage narrows matching to normal messages whose
 * body begins with one of a fixed set of file URL prefixes. InvitationData holds one parsed
 * invitation.
 */
using DesktopClient.Model;
using Coversant.SoapBox.Base;
using Coversant.SoapBox.Core;
using Coversant.SoapBox.Core.Message;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

// ReSharper disable once CheckNamespace
namespace DesktopClient.XMPP.Messages
{
    [AsynchronousPacket(typeof(ChatMessagePacket))]
    public class RhMessage : ChatMessagePacket
    {
        #region Constructor/Destructor

        public RhMessage() { }

        public RhMessage(JabberID jabberId)
            : base(jabberId)
        {
        }
        #endregion

        #region Properties
        /// <summary>
        /// Read by DisplayFrom for senders on a visitor server.
        /// </summary>
        public Visitor Visitor { get; set; }

        /// <summary>
        /// Read from the body's mid attribute, and written out as both that attribute and the
        /// message id.
        /// </summary>
        public Guid Mid { get; set; }
        public Guid FirstMessageId { get; set; }
        public bool Store { get; set; }

        #region Notifications
        public RhMessageType NotificationType { get; set; }
        #endregion

        public XmlElement XmlMessage { get; set; }
        public XmlElement XmlBody { get; set; }
        public bool RequireConfirmation { get; set; }
        public string Content { get; set; }
        /// <summary>
        /// True when the sender's server part begins with "visitor."; From must be set to read
        /// this.
        /// </summary>
        public bool IsIncoming { get { return From.Server.StartsWith("visitor."); } }
        public DateTime TimeStamp { get; set; }

        public string DisplayFrom
        {
            get
            {
                // A display name from the packet wins; otherwise a visitor JID shows
                // Visitor.DisplayName and any other sender shows its lowercased user name.
                if (!string.IsNullOrEmpty(DisplayName))
                {
                    return DisplayName;
                }
                return (From.ToString().Contains("@visitor.") ? Visitor.DisplayName : From.UserName.ToLower());
            }
        }

        /// <summary>
        /// Die anzuzeigende Message.
        /// </summary>
        public string DisplayText
        {
            get
            {
                try
                {
                    // A packet without a body surfaces as KeyNotFoundException from base.Body, and
                    // is shown as empty text here.
                    return base.Body;
                }
                catch (KeyNotFoundException)
                {
                    return String.Empty;
                }
            }
            set { base.Body = value; }
        }

        public string FirstMessage { get; set; }

        /// <summary>
        /// Operator Anzeigename
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Replace another message with new version
        /// </summary>
        public string ReplaceMessage { get; set; }

        /// <summary>
        /// Invitation buttons (null if no)
        /// </summary>
        public List<InvitationData> Invitations { get; set; }
        #endregion

        #region Methods

        #region Overriden Members
        public override bool MatchesXML(XmlDocument XML)
        {
            // Any message root that has a body child matches, so this class claims every chat
            // message with a body.
            var root = XML.DocumentElement;
            if (root == null) return false;
            var body = root["body"];
            return root.Name.Equals("message") && body != null;
        }

        public override void SetProperties(XmlNode properties)
        {
            base.SetProperties(properties);
            try
            {
                // properties holds the message element; without it or its body, none of the fields
                // below are set.
                var message = properties["message"];
                if (message == null)
                    return;

                var body = message["body"];
                if (body == null)
                    return;

                XmlMessage = message;
                XmlBody = body;

                // A missing or invalid mid gets a fresh random guid, so parsing the same packet
                // twice yields different ids.
                Mid = Guid.TryParse(body.GetAttribute("mid"), out var g) ? g : Guid.NewGuid();

                // Time is parsed with the invariant culture it is written with; without a parsable
                // value the local receive time is used.
                TimeStamp = DateTime.TryParse(message.GetAttribute("time"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : DateTime.Now;
                // Dashes are removed before the case-insensitive enum parse, so "desktop-command"
                // becomes DesktopCommand. A numeric string also parses, as Enum.TryParse accepts
                // numbers.
                var content = message.GetAttribute("content").Replace("-", "");
                if (!string.IsNullOrEmpty(content))
                {
                    // A content value that names no type (a custom one, such as "rename") makes a
                    // Custom message.
                    NotificationType = Enum.TryParse(content, true, out RhMessageType type) ? type : RhMessageType.Custom;
                }
                else
                {
                    NotificationType = RhMessageType.Normal;
                }

                DisplayName = message.GetAttribute("displayName");

                // Only a replace child with an id marks a correction; its namespace is not checked
                // here.
                var replacement = message["replace"];
                if (replacement != null && replacement.HasAttribute("id"))
                {
                    ReplaceMessage = replacement.GetAttribute("id");
                }

                var invitations = message["invitations"];
                if (invitations != null)
                {
                    Invitations = new List<InvitationData>();
                    // GetElementsByTagName finds invitation elements at any depth below the
                    // invitations element.
                    foreach (XmlElement city in invitations.GetElementsByTagName("invitation"))
                    {
                        Guid invitationGuid;
                        // An unparsable id becomes Guid.Empty rather than dropping the invitation.
                        if (!Guid.TryParse(city.GetAttribute("id"), out invitationGuid))
                        {
                            invitationGuid = Guid.Empty;
                        }
                        try
                        {
                            var invitation = new InvitationData
                            {
                                Id = invitationGuid,
                                Text = city.InnerText,
                                Time = double.Parse(city.GetAttribute("time"), CultureInfo.InvariantCulture)
                            };
                            // Accepted stays null unless the attribute is exactly "true" or
                            // "false".
                            if (city.HasAttribute("accepted"))
                            {
                                if (city.GetAttribute("accepted") == "true")
                                {
                                    invitation.Accepted = true;
                                }
                                if (city.GetAttribute("accepted") == "false")
                                {
                                    invitation.Accepted = false;
                                }
                            }
                            Invitations.Add(invitation);
                        }
                        catch (Exception e)
                        {
                            Log.Error(e, "RhMessage", "Error while parsing message inner invitations");
                        }
                    }
                }

                var firstMessage = message["firstMessage"];
                if (firstMessage != null)
                {
                    FirstMessage = firstMessage.InnerText;

                    Guid firstMessageId;
                    // A first message with a bad id keeps its text, and FirstMessageId stays
                    // Guid.Empty.
                    if (Guid.TryParse(firstMessage.GetAttribute("id"), out firstMessageId))
                    {
                        FirstMessageId = firstMessageId;
                    }
                }
                // A receipt is requested only when the request element is in the receipts
                // namespace.
                RequireConfirmation = (message["request"] != null && message["request"].NamespaceURI == "urn:xmpp:receipts");
            }
            catch (Exception e)
            {
                ExceptionManager.LogException(e, "RhMessage", "Cannot initialize rhMessage");
            }
        }

        public override void GetProperties(XmlNode properties)
        {
            base.GetProperties(properties);
            try
            {
                var message = this.MessageElement(properties);


                // A body is created if absent so the mid attribute always has an element to sit
                // on.
                if (message["body"] == null)
                {
                    var body = message.OwnerDocument.CreateElement("body");
                    message.AppendChild(body);
                }

                // The message id and the body mid both carry Mid.
                message["body"].SetAttribute("mid", Mid.ToString());
                message.SetAttribute("id", Mid.ToString());

                if (To != null)
                    message.SetAttribute("jid", To.FullJabberID);

                message.SetAttribute("displayName", DisplayName);
                // The time is written in the invariant culture, the same one SetProperties parses
                // with.
                message.SetAttribute("time", TimeStamp.ToString(CultureInfo.InvariantCulture));

                // Named types are written in lowercase without dashes, e.g. DesktopCommand as
                // "desktopcommand"; Custom writes Content instead, so Content must be set for
                // Custom packets.
                message.SetAttribute("content", NotificationType != RhMessageType.Custom ? NotificationType.ToString().ToLowerInvariant() : Content.ToLowerInvariant());

                if (Store)
                {
                    message.SetAttribute("store", "true");
                }
                if (RequireConfirmation)
                {
                    // An existing request in the receipts namespace is kept, so writing twice does
                    // not add a second one.
                    bool localRequestExists = (message["request"] != null && message["request"].NamespaceURI == "urn:xmpp:receipts");
                    if (!localRequestExists)
                    {
                        var request = message.OwnerDocument.CreateElement("request", "urn:xmpp:receipts");
                        // The receipt request carries Mid as its id.
                        request.SetAttribute("id", Mid.ToString());
                        request.SetAttribute("xmlns", "urn:xmpp:receipts");

                        message.AppendChild(request);
                    }

                }

                if (!string.IsNullOrEmpty(ReplaceMessage))
                {
                    // As with the request, an existing replace element in the correction namespace
                    // is not duplicated.
                    bool localReplaceExists = (message["replace"] != null && message["replace"].NamespaceURI == "urn:xmpp:message-correct:0");
                    if (!localReplaceExists)
                    {
                        var replacePost = message.OwnerDocument.CreateElement("replace", "urn:xmpp:message-correct:0");
                        replacePost.SetAttribute("id", ReplaceMessage);
                        replacePost.SetAttribute("xmlns", "urn:xmpp:message-correct:0");

                        message.AppendChild(replacePost);
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionManager.LogException(e, "RhMessage", "Cannot initialize message");
            }
        }

        public override Packet CreateInstance()
        {
            return new RhMessage();
        }
        #endregion
        #endregion
    }

    [AsynchronousPacket(typeof(RhMessage))]
    public class RhFileMessage : RhMessage 
    { 
        /// <summary>
        /// Matches only packets that the base class accepts, that have no content type or one that
        /// parses to Normal, and whose body text starts with one of the four prefixes below. For
        /// example, an untyped body beginning with the second prefix matches, while the same body
        /// with a typing content does not.
        /// </summary>
        public override bool MatchesXML(XmlDocument XML)
        {
            bool compare = base.MatchesXML(XML);
            if (compare == false) return false;
            var root = XML.DocumentElement;
            if (root == null) return false;
            // The body cannot be null here because base.MatchesXML has already required it.
            var body = root["body"];
            // Uses the same dash-stripping type lookup as SetProperties; an unknown type is Custom.
            var content = root.GetAttribute("content").Replace("-", "");
            var notificationType = !string.IsNullOrEmpty(content) ? (Enum.TryParse(content, true, out RhMessageType type) ? type : RhMessageType.Custom) : RhMessageType.Normal;
            var validPrefixes = new[] { "http://data.talnedor.example/", "https://data.talnedor.example/", "http://media.talnedor.example/", "https://media.talnedor.example/" };
            if (!string.IsNullOrEmpty(body.InnerText) && notificationType == RhMessageType.Normal &&
                (validPrefixes.Any(body.InnerText.StartsWith)))
                return true;
            return false;
        }

        public override Packet CreateInstance()
        {
            return new RhFileMessage();
        }

        #region Constructor/Destructor

        public RhFileMessage() { }
        #endregion
    }

    /// <summary>
    /// One invitation parsed from a message: Id is Guid.Empty when unparsable, and Accepted is null
    /// when the packet did not say.
    /// </summary>
    public class InvitationData
    {
        public Guid Id { get; set; }
        public string Text { get; set; }
        public bool? Accepted { get; set; }
        public double Time { get; set; }
    }
}
