using System;
using System.ComponentModel;
using System.Windows;
using System.Xml.Linq;

namespace DesktopClient.Model
{
    /// <summary>
    /// One stanza or HTTP body of the connection log (Type is SEND or RECV). The static Show*
    /// flags are the log window's filters: by transport (HTTP, XMPP) and by kind of content.
    /// </summary>
    public class ConnectionLogItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Changing a filter has no effect on existing items until UpdateVisibility runs on each of
        /// them.
        /// </summary>
        public static bool ShowHTTP = true;
        public static bool ShowXMPP = true;
        public static bool ShowVisitorList = true;
        public static bool ShowIQ = true;
        public static bool ShowMessage = true;
        public static bool ShowOther = true;
        public static bool ShowSupervising = true;
        public static bool ShowConfirmations = true;
        public static bool ShowCobrowse = true;

        private string _text;
        private Visibility _visibility;

        public string Text
        {
            get { return _text; }
            set
            {
                // Null becomes empty text, so the Contains checks in UpdateVisibility never see
                // null.
                _text = value ?? "";
                UpdateVisibility();
            }
        }

        public DateTime Time { get; set; }

        public string Type { get; set; }

        public Visibility Visibility
        {
            get { return _visibility; }
            private set
            {
                if (value == _visibility)
                    return;
                _visibility = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Visibility"));
            }
        }

        /// <summary>
        /// The text indented as XML when it parses as XML.
        /// </summary>
        public string FormattedText
        {
            get
            {
                try
                {
                    // Text that is not a single XML element, such as HTTP headers, throws here and
                    // is shown as it is.
                    return XElement.Parse(Text).ToString();
                }
                catch (Exception)
                {
                    return Text;
                }
            }
        }

        public void UpdateVisibility()
        {
            var text = Text ?? "";
            // Only these starts count as HTTP. Everything else is filtered as XMPP.
            var http = text.StartsWith("POST") || text.StartsWith("GET") || text.StartsWith("HTTP/") || text.StartsWith("<body");
            bool shown;
            // The first match wins, so the order matters. A receipt inside a message counts as a
            // confirmation, not as a message, and supervising text beats every other kind.
            if (text.Contains("###supervising###"))
                shown = ShowSupervising;
            else if (text.Contains("consultant:visitorlist"))
                shown = ShowVisitorList;
            else if (text.Contains("urn:xmpp:receipts") && text.Contains("<received"))
                shown = ShowConfirmations;
            else if (text.Contains("content=\"cobrowse\"") || text.Contains("content=\"mouse\""))
                shown = ShowCobrowse;
            else if (text.Contains("<iq"))
                shown = ShowIQ;
            else if (text.Contains("<message"))
                shown = ShowMessage;
            else
                shown = ShowOther;

            // The item is shown only when both its content filter and its transport filter are on.
            Visibility = shown && (http ? ShowHTTP : ShowXMPP) ? Visibility.Visible : Visibility.Collapsed;
        }

        public override string ToString()
        {
            return string.Format("{0:HH:mm:ss.fff} {1} {2}", Time, Type, Text);
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
