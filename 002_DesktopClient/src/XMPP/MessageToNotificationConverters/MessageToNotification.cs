/*
 * Turns received XMPP chat packets into the client's notification objects. GetFromXml wraps each
 * XML element in its own document and lets the session's message factory match it to a packet
 * class. It keeps only RhMessage results and passes each one to Convert. Convert picks one main
 * notification from the packet class, the message type and command prefixes in the text. It may
 * add invitation and first-message notifications beside it, then stamps time, sender, receiver and
 * operator name onto all of them. Failures are logged rather than thrown, so a bad packet yields
 * an empty or partial list instead of stopping the batch.
 */
using DesktopClient.Model;
using DesktopClient.Network;
using DesktopClient.XMPP.Messages;
using Coversant.SoapBox.Core.Message;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace DesktopClient.XMPP.MessageToNotificationConverters
{
    public class MessageToNotification
    {
        public List<BaseNotification> GetFromXml(XmlNodeList list)
        {
            // This one packet object is passed by ref to every MatchToXML call in the loop below.
            Coversant.SoapBox.Base.Packet mymessage = new XMPP.Messages.RhMessage();
            List<XMPP.Messages.RhMessage> messages = new List<XMPP.Messages.RhMessage>();
            foreach (object item in list)
            {
                // A node that is not an XmlElement fails the cast inside this try and is only
                // logged, like a packet that cannot be parsed.
                try
                {
                    var xml = ElementToDocument((XmlElement)item);
                    // A match to any class that is not an RhMessage, such as a
                    // DeliveryNotificationMessage, becomes null here and is skipped.
                    var msg = App.Connection.SessionManager.Session.MessageFactory.MatchToXML(xml, ref mymessage) as RhMessage;
                    if (msg == null) continue;
                    messages.Add(msg);
                }
                catch (Exception e)
                {
                    ExceptionManager.LogException(e, nameof(MessageToNotification), "Cannot convert message. Skipping it");
                }
            }
            // All packets are matched first and converted afterwards, each into zero or more
            // notifications, with null entries dropped.
            return messages
                .SelectMany(x => Convert(x).Where(c => c != null))
                .ToList();
        }

        private XmlDocument ElementToDocument(XmlElement element)
        {
            // The element's OuterXml becomes a document of its own, so the element is its
            // DocumentElement, which is the root that the MatchesXML overrides inspect.
            var doc = new XmlDocument();
            doc.LoadXml(element.OuterXml);
            return doc;
        }

        /// <summary>
        /// Returns the notifications for one packet: extras such as invitations or a first message
        /// first, the main notification last. If anything throws, it returns what was collected up
        /// to that point.
        /// </summary>
        public List<BaseNotification> Convert(RhMessage message)
        {
            List<BaseNotification> notifications = new List<BaseNotification>();
            try
            {
                BaseNotification nf;
                if (message is RhFileMessage)
                {
                    // The file name is the text after the last slash or backslash, e.g.
                    // "files/a/b.pdf" gives index 7 and "b.pdf"; with neither sign, t is -1 and
                    // the whole text is used.
                    var t = Math.Max(message.DisplayText.LastIndexOf("/", StringComparison.Ordinal), message.DisplayText.LastIndexOf("\\", StringComparison.Ordinal));
                    var filename = message.DisplayText.Substring(t + 1);
                    nf = new FileTransfer()
                    {
                        Link = new Uri(message.DisplayText, UriKind.RelativeOrAbsolute),
                        Filename = filename
                    };
                }
                else
                {

                    // NotificationType comes from the packet's content attribute as parsed in
                    // RhMessage.SetProperties; a missing attribute means Normal.
                    switch (message.NotificationType)
                    {
                        case RhMessageType.Invitation:
                            nf = new Invitation()
                            {
                                Message = message.Body
                            };
                            break;
                        case RhMessageType.Notification:
                            nf = new UnknownNotification()
                            {
                                PacketXml = message.GetXML()
                            };
                            break;
                        case RhMessageType.Normal:
                            {
                                // The prefixes are tested in this order and the first match wins,
                                // so any text starting with ":g" becomes redirect information
                                // before the other commands are tried.
                                if (string.IsNullOrEmpty(message.DisplayText))
                                {
                                    nf = new UnknownNotification()
                                    {
                                        PacketXml = message.GetXML()
                                    };
                                    break;
                                }
                                else if (message.DisplayText.StartsWith(":g"))
                                {
                                    nf = new Information()
                                    {
                                        Message = GetString.Get("msg_cobr_RedirectInfo")
                                    };
                                    break;
                                }
                                else if (message.DisplayText.StartsWith(":seize "))
                                {
                                    nf = new UnknownNotification()
                                    {
                                        PacketXml = message.GetXML()
                                    };
                                    break;
                                }
                                else if (message.DisplayText.StartsWith(":r "))
                                {
                                    // For ":r anna please take over", group 1 is "anna" and group
                                    // 2 " please take over", trimmed to the message. Without a
                                    // space after the name the match fails and both values are
                                    // empty strings.
                                    var reg = new Regex(@":r ([^ ]*)( .*)", RegexOptions.Singleline);
                                    var m = reg.Match(message.DisplayText);
                                    var redirectMessage = m.Groups[2].Value.Trim();
                                    nf = new Redirect()
                                    {
                                        Status = RedirectStatus.Request,
                                        Message = redirectMessage,
                                        ToOperator = m.Groups[1].Value,
                                        FromOperator = message.From.UserName.ToLower()
                                    };
                                    break;
                                }
                                else if (message.DisplayText.StartsWith(":notify redirect"))
                                {
                                    // The operator named in the text is the one redirecting; the
                                    // receiving user is the target. A missing token attribute
                                    // yields an empty string.
                                    var reg = new Regex(@":notify redirect ([^ ]*)( .*)", RegexOptions.Singleline);
                                    var m = reg.Match(message.DisplayText);
                                    nf = new Redirect()
                                    {
                                        Status = RedirectStatus.Notify,
                                        FromOperator = m.Groups[1].Value,
                                        ToOperator = message.To.UserName.ToLower(),
                                        Message = m.Groups[2].Value.Trim(),
                                        Token = message.XmlMessage.GetAttribute("token"),
                                        DebugString = message.DisplayText
                                    };
                                    break;
                                }
                                else if (message.DisplayText.StartsWith(":ok redirect"))
                                {
                                    // An incoming packet, from a "visitor." server, puts the text
                                    // after the command in ToOperator and the receiver in
                                    // FromOperator. An outgoing one puts the sender in ToOperator
                                    // and the text in FromOperator.
                                    var reg = new Regex(@":ok redirect( .*)", RegexOptions.Singleline);
                                    var m = reg.Match(message.DisplayText);
                                    var customer = m.Groups[1].Value.Trim();
                                    nf = new Redirect()
                                    {
                                        Status = RedirectStatus.Ok,
                                        ToOperator = message.IsIncoming ? customer : message.From.UserName.ToLower(),
                                        FromOperator = message.IsIncoming ? message.To.UserName.ToLower() : customer,
                                        DebugString = message.DisplayText
                                    };
                                    break;
                                }
                                else if (message.DisplayText.StartsWith(":fail redirect"))
                                {
                                    // The roles are the mirror image of the ok case. Without
                                    // Singleline, the captured text stops at the first line break.
                                    var reg = new Regex(@":fail redirect( .*)");
                                    var m = reg.Match(message.DisplayText);
                                    var customer = m.Groups[1].Value.Trim();
                                    nf = new Redirect()
                                    {
                                        Status = RedirectStatus.Fail,
                                        ToOperator = message.IsIncoming ? message.To.UserName.ToLower() : customer,
                                        FromOperator = message.IsIncoming ? customer : message.From.UserName.ToLower(),
                                        DebugString = message.DisplayText
                                    };
                                    break;
                                }
                                else if (!string.IsNullOrEmpty(message.ReplaceMessage))
                                {
                                    nf = new CorrectionMessage()
                                    {
                                        CorrectionOf = message.ReplaceMessage,
                                        Message = message.Body
                                    };
                                    break;
                                }
                                else
                                {
                                    nf = new TextMessage()
                                    {
                                        Message = message.Body
                                    };

                                    // Each parsed invitation becomes its own notification ahead of
                                    // the text message, keeping its id, text and accepted state.
                                    if (message.Invitations != null)
                                    {
                                        notifications.AddRange(message.Invitations.Select(invitation => new Invitation
                                        {
                                            Message = invitation.Text,
                                            Id = invitation.Id,
                                            Accepted = invitation.Accepted
                                        }));
                                    }

                                    // look for first message
                                    if (!string.IsNullOrEmpty(message.FirstMessage))
                                    {
                                        notifications.Add(new FirstMessage()
                                        {
                                            Message = message.FirstMessage,
                                            Id = message.FirstMessageId
                                        });
                                    }

                                    break;
                                }
                            }
                        case RhMessageType.Mouse:
                            nf = new Cobrowse()
                            {
                                Data = message.Body,
                                IsMouseNotification = true
                            };
                            break;
                        case RhMessageType.Cobrowse:
                            nf = new Cobrowse()
                            {
                                Data = message.Body
                            };
                            break;
                        // Partial and Typing packets both show as a typing notice that carries the
                        // body text so far.
                        case RhMessageType.Partial:
                        case RhMessageType.Typing:
                            nf = new Typing()
                            {
                                IsTyping = true,
                                Message = message.Body
                            };
                            break;
                        case RhMessageType.Command:
                            nf = new UnknownNotification()
                            {
                                PacketXml = message.GetXML()
                            };
                            break;
                        case RhMessageType.DesktopCommand:
                            // A body that fails to parse becomes a bare UnknownNotification with
                            // no packet XML, after logging.
                            try
                            {
                                nf = new DesktopCommandNotification();
                                ((DesktopCommandNotification)nf).Parse(message.Body);
                            }
                            catch (Exception e)
                            {
                                Log.Error(e, "MessageToNotification", "Error while parsing desktopCommandNotification");
                                nf = new UnknownNotification();
                            }

                            break;
                        case RhMessageType.NotifyDepartmentChange:
                            {
                                var newDepartmentId = message.Payload["department"].InnerText;
                                if (App.Provider.CurrentSession != null && App.Provider.CurrentSession.Companies != null)
                                {
                                    var departments = App.Provider.CurrentSession.Companies
                                                        .SelectMany(c => c.Departments);
                                    // Department ids are compared as invariant strings ignoring
                                    // case; if none matches, the localized "unknown" text is
                                    // shown.
                                    var newDepartmentName = departments.Where(c => string.Equals(c.Id.ToString(CultureInfo.InvariantCulture), newDepartmentId, StringComparison.InvariantCultureIgnoreCase))
                                                        .Select(c => c.Name)
                                                        .FirstOrDefault() ?? GetString.Get("unknown");

                                    // The operator login in the payload is turned into a display
                                    // name for the text.
                                    var operatorName = App.Operators.GetNameByLogin(message.Payload["operator"].InnerText);
                                    nf = new Information()
                                    {
                                        Message = string.Format(GetString.Get("txt_visitor_changed_department"), newDepartmentName, operatorName),
                                        DuplicateToAllOperators = true
                                    };

                                    break;
                                }
                                else
                                {
                                    // Without session company data, the department name cannot be
                                    // looked up and only an empty UnknownNotification results.
                                    Log.Critical(nameof(MessageToNotification), "Cannot change departments: CurrentSession.Companies is null");
                                    nf = new UnknownNotification();
                                }

                                break;
                            }
                        // Any other type, including Custom, keeps its raw XML and is logged as
                        // unknown.
                        default:
                            nf = new UnknownNotification()
                            {
                                PacketXml = message.GetXML()
                            };
                            Log.Critical("XMPPLayer", "Unkown message type: " + message.Type);
                            break;
                    }
                }

                // The main notification is appended last and gets the packet's mid as its Id; the
                // extras keep their own ids.
                notifications.Add(nf);
                nf.Id = message.Mid;
                for (var i = 0; i < notifications.Count; i++)
                {
                    var n = notifications[i];
                    // Each time is the packet time plus the server time shift, or 4 hours with no
                    // session, plus i milliseconds to keep list order. With two invitations, a
                    // first message and the text, the offsets are 0, 1, 2 and 3 ms.
                    n.TimeStamp = message.TimeStamp + (App.Provider.CurrentSession?.ServerTimeShift ?? TimeSpan.FromHours(4)) + TimeSpan.FromMilliseconds(i);
                    if (n == nf)
                        n.MessageId = message.ID;
                    // With no sender, From and IsIncoming keep their defaults and a warning with
                    // the payload is logged.
                    if (message.From != null)
                    {
                        n.From = message.From.ToString().ToLowerInvariant();
                        n.IsIncoming = message.IsIncoming;
                    }
                    else
                    {
                        Log.Warning("RhMessage", "From field is NULL", message.Payload.OuterXml + "\n\n" + message.Payload);
                    }

                    n.To = message.To.ToString().ToLowerInvariant();
                    n.OperatorName = message.DisplayName;
                }

                // The first message is shown as outgoing in the opposite direction of the main
                // notification, using the From and To just stamped on it, and moved 3 seconds
                // earlier.
                foreach (var firstMessage in notifications.OfType<FirstMessage>())
                {
                    firstMessage.IsIncoming = false;
                    firstMessage.From = nf.To;
                    firstMessage.To = nf.From;
                    firstMessage.TimeStamp -= TimeSpan.FromSeconds(3);
                }

                // Invitations move 10 seconds earlier so they sort before the first message and
                // the text.
                foreach (var invitation in notifications.OfType<Invitation>())
                {
                    invitation.TimeStamp -= TimeSpan.FromSeconds(10);
                }
            }
            catch (Exception e)
            {
                ExceptionManager.LogException(e, "XMPPLayer", "MessageToNotification: cannot parse message");
            }
            return notifications;
        }
    }
}
