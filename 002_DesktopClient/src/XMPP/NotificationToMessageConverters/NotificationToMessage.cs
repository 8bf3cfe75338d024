/*
 * Fills a caller-supplied RhMessage from a chat notification. Convert first copies the fields all
 * notifications share, then picks one private Create overload from the notification's runtime
 * type, and that overload sets the message kind and body. Each Create fills and returns the same
 * message instance it was given, so Convert returns that object, or null when no type check
 * matches. The Cobrowse and Redirect paths also write into the message's Payload XML element, so
 * Payload must already exist before Convert is called.
 */
using System;
using System.Xml;
using DesktopClient.Model;
using DesktopClient.Network;
using DesktopClient.XMPP.Messages;

namespace DesktopClient.XMPP.NotificationToMessageConverters
{
    public class NotificationToMessage
    {
        /// <summary>
        /// T only limits the argument to BaseNotification. The dispatch below uses runtime type
        /// checks rather than T, so a derived object passed as Convert&lt;BaseNotification&gt;
        /// still reaches its matching overload.
        /// </summary>
        public RhMessage Convert<T>(RhMessage message, T notification)
            where T : BaseNotification
        {
            // ID gets the text form of the same Id that Mid keeps in its own type.
            message.ID = notification.Id.ToString();
            message.Mid = notification.Id;
            // The display name is copied only for notifications that implement
            // IDisplayableNotification; otherwise the message keeps whatever DisplayName it
            // already had.
            if (notification is IDisplayableNotification)
            {
                message.DisplayName = (notification as IDisplayableNotification).DisplayName;
            }

            // An unset timestamp (DateTime.MinValue) is replaced with the local clock, and this
            // writes back into the caller's notification object, not just the message.
            if (notification.TimeStamp == DateTime.MinValue)
                notification.TimeStamp = DateTime.Now;

            // The server time shift is subtracted from the timestamp. For example, 12:00:10 with a
            // shift of 10 seconds becomes 12:00:00, and a negative shift adds time instead.
            message.TimeStamp = notification.TimeStamp - App.Provider.CurrentSession.ServerTimeShift;

            // Checks run in order and the first match wins, so a notification that passes several
            // checks is handled by the earliest one.
            if (notification is TextMessage)
                return Create(message, notification as TextMessage);
            if (notification is CorrectionMessage)
                return Create(message, notification as CorrectionMessage);
            if (notification is FileTransfer)
                return Create(message, notification as FileTransfer);
            if (notification is Typing)
                return Create(message, notification as Typing);
            if (notification is Cobrowse)
                return Create(message, notification as Cobrowse);
            if (notification is Invitation)
                return Create(message, notification as Invitation);
            if (notification is Information)
                return Create(message, notification as Information);
            if (notification is CommandNotification)
                return Create(message, notification as CommandNotification);
            if (notification is DesktopCommandNotification)
                return Create(message, notification as DesktopCommandNotification);
            if (notification is Redirect)
                return Create(message, notification as Redirect);

            // Falling through logs a critical entry and returns null, but ID, Mid, DisplayName and
            // TimeStamp have already been written to the message by then.
            Log.Critical("NotificationToMessage", "Unknown notification type " + notification.GetType().Name);
            return null;
        }

        private RhMessage Create(RhMessage message, TextMessage notification)
        {
            // A non-empty ContentType makes the text Custom and is carried in Content. A null or
            // empty one gives Normal, and Content receives that same null or empty value.
            message.NotificationType = string.IsNullOrEmpty(notification.ContentType)
                ? RhMessageType.Normal
                : RhMessageType.Custom;
            message.Content = notification.ContentType;
            message.Body = notification.Message;
            // CorrectionOf is carried over, so a plain text can also replace an earlier message.
            message.ReplaceMessage = notification.CorrectionOf;
            return message;
        }

        private RhMessage Create(RhMessage message, CorrectionMessage notification)
        {
            message.NotificationType = RhMessageType.Normal;
            message.Body = notification.Message;
            message.ReplaceMessage = notification.CorrectionOf;
            return message;
        }

        private RhMessage Create(RhMessage message, FileTransfer notification)
        {
            message.NotificationType = RhMessageType.Normal;
            // Body carries the link exactly as it was originally given, not a normalized URI form.
            message.Body = notification.Link.OriginalString;
            return message;
        }

        private RhMessage Create(RhMessage message, Typing notification)
        {
            message.NotificationType = RhMessageType.Typing;
            message.Body = notification.Message;
            return message;
        }

        private RhMessage Create(RhMessage message, Cobrowse notification)
        {
            // A null ToggleMouse means plain cobrowse data. A value turns this into a Mouse
            // message, and its on/off state is appended to Payload as a child state element.
            if (notification.ToggleMouse == null)
            {
                message.NotificationType = RhMessageType.Cobrowse;
            }
            else
            {
                message.NotificationType = RhMessageType.Mouse;
                var state = notification.ToggleMouse.Value ? "on" : "off";
                // The element is created from Payload's owner document, because an element can
                // only be appended to a node of the document that created it.
                XmlElement element = message.Payload.OwnerDocument.CreateElement("state");
                element.InnerXml = state;

                message.Payload.AppendChild(element);
            }
            message.Body = notification.Data;
            return message;
        }

        private RhMessage Create(RhMessage message, Invitation notification)
        {
            message.NotificationType = RhMessageType.Invitation;
            message.Body = notification.Message;
            return message;
        }

        private RhMessage Create(RhMessage message, Information notification)
        {
            message.NotificationType = RhMessageType.Information;
            message.Body = notification.Message;
            return message;
        }

        private RhMessage Create(RhMessage message, CommandNotification notification)
        {
            message.NotificationType = RhMessageType.Command;
            message.Body = notification.Data;
            return message;
        }

        private RhMessage Create(RhMessage message, DesktopCommandNotification notification)
        {
            message.NotificationType = RhMessageType.DesktopCommand;
            message.Body = notification.ToJson();
            return message;
        }

        private RhMessage Create(RhMessage message, Redirect notification)
        {
            message.NotificationType = RhMessageType.Normal;
            // The redirect status becomes a text command in Body: a request gives ":r
            // <to-operator> <message>", a failure gives ":fail redirect <to-operator>", and
            // success gives ":ok redirect <from-operator>". Any other status leaves Body as it
            // was, with the type still Normal.
            if (notification.Status == RedirectStatus.Request)
            {
                message.Body = string.Format(":r {0} {1}", notification.ToOperator, notification.Message);
            }
            else if (notification.Status == RedirectStatus.Fail)
            {
                message.Body = string.Format(":fail redirect " + notification.ToOperator);
            }
            else if (notification.Status == RedirectStatus.Ok)
            {
                message.Body = string.Format(":ok redirect " + notification.FromOperator);
                // Only a successful redirect attaches its token, as an attribute on Payload.
                message.Payload.SetAttribute("token", notification.Token);
            }
            return message;
        }
    }
}
