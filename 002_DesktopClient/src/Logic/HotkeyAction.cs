using System;
using System.Runtime.Serialization;

namespace DesktopClient.Logic
{
    /// <summary>
    /// A named action a hotkey runs, with an optional parameter (an operator login for
    /// redirects, a response id for quick responses). The Action names are the hotkey_* string
    /// keys without the prefix. A struct, so an unset value is None; a null and an empty
    /// parameter are the same.
    /// </summary>
    [DataContract]
    public struct HotkeyAction
    {
        public static readonly HotkeyAction None = new HotkeyAction();

        public static readonly HotkeyAction OpenQuickResponsesList = new HotkeyAction("open_quick_responses_list", string.Empty);
        public static readonly HotkeyAction EditLastMessage = new HotkeyAction("edit_last_message", string.Empty);
        public static readonly HotkeyAction GotoVisitorById = new HotkeyAction("goto_visitor_by_id", string.Empty);
        public static readonly HotkeyAction OpenUnreadChatsList = new HotkeyAction("open_list_of_unread_chats", string.Empty);
        public static readonly HotkeyAction CloseAllOfflineTabs = new HotkeyAction("close_all_offline_tabs", string.Empty);
        public static readonly HotkeyAction OpenClosedTab = new HotkeyAction("open_closed_tab", string.Empty);
        public static readonly HotkeyAction RedirectToOperator = new HotkeyAction("redirect_to_operator", string.Empty);
        public static readonly HotkeyAction QuickResponse = new HotkeyAction("quick_response", string.Empty);

        /// <summary>
        /// Asked first for the Description of an action; a handler that knows the action sets
        /// Result and Handled.
        /// </summary>
        public static event Action<HotkeyDescriptionEventArgs> LookingForDescription;

        public HotkeyAction(string action, string parameter)
            : this()
        {
            Action = action;
            Parameter = parameter;
        }

        [DataMember]
        public string Action { get; set; }

        [DataMember]
        public string Parameter { get; set; }

        public bool IsNone
        {
            get { return string.IsNullOrEmpty(Action); }
        }

        /// <summary>
        /// The text of hotkey_&lt;Action&gt;, followed by the parameter when there is one, unless
        /// a LookingForDescription handler gives its own.
        /// </summary>
        public string Description
        {
            get
            {
                if (IsNone)
                {
                    return string.Empty;
                }

                var handler = LookingForDescription;
                if (handler != null)
                {
                    var args = new HotkeyDescriptionEventArgs(this);
                    handler(args);
                    if (args.Handled)
                    {
                        return args.Result;
                    }
                }

                var text = GetString.Get("hotkey_" + Action);
                return string.IsNullOrEmpty(Parameter) ? text : string.Format("{0} \"{1}\"", text, Parameter);
            }
        }

        public override bool Equals(object obj)
        {
            if (!(obj is HotkeyAction))
            {
                return false;
            }
            var other = (HotkeyAction)obj;
            return (Action ?? string.Empty) == (other.Action ?? string.Empty)
                   && (Parameter ?? string.Empty) == (other.Parameter ?? string.Empty);
        }

        public override int GetHashCode()
        {
            return (Action ?? string.Empty).GetHashCode() ^ (Parameter ?? string.Empty).GetHashCode();
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Parameter) ? Action : Action + "(" + Parameter + ")";
        }
    }

    public class HotkeyDescriptionEventArgs : System.EventArgs
    {
        public HotkeyDescriptionEventArgs(HotkeyAction item)
        {
            Item = item;
        }

        public HotkeyAction Item { get; private set; }

        public string Result { get; set; }

        public bool Handled { get; set; }
    }
}
