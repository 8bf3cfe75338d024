/*
 * Display form of a Redirect: it copies the redirect's operators, status, message, visitor, id and
 * timestamp. It then builds a localized status sentence from them. Token and DebugString are not
 * carried over.
 */
using System.Runtime.Serialization;
using Coversant.RED2.Common.Interfaces;
using DesktopClient.Model;

namespace DesktopClient.Network
{
    public class VisualRedirect : BaseNotification, ISystemNotification, IUserMessage
    {
        /// <summary>
        /// Requires a non-null redirect. Status goes through its setter, so a status that differs
        /// from the default raises change events during construction.
        /// </summary>
        public VisualRedirect(Redirect redirect)
        {
            ToOperator = redirect.ToOperator;
            FromOperator = redirect.FromOperator;
            TimeStamp = redirect.TimeStamp;
            Id = redirect.Id;
            Status = redirect.Status;
            Message = redirect.Message;
            Visitor = redirect.Visitor;
        }

        [DataMember]
        public string ToOperator { get; set; }
        [DataMember]
        public string FromOperator { get; set; }

        private RedirectStatus _status;
        [DataMember]
        public RedirectStatus Status
        {
            get
            {
                return _status;
            }

            // StatusMessage is computed from Status, so each change also raises a change for
            // StatusMessage. Without that, bound views would keep showing the old sentence.
            set
            {
                if (_status == value)
                {
                    return;
                }

                _status = value;
                OnPropertyChanged("Status");
                OnPropertyChanged("StatusMessage");
            }
        }

        public string StatusMessage
        {
            get
            {
                // Ok names both operators, Notify and Fail name only the sender, and Request names
                // only the target. Any other status gives an empty string.
                switch (Status)
                {
                    case RedirectStatus.Ok:
                        return string.Format(GetString.Get("txt_redirectMessage"), FromOperator, ToOperator);
                    case RedirectStatus.Notify:
                        return string.Format(GetString.Get("txt_redirectMessageNotify"), FromOperator);
                    case RedirectStatus.Fail:
                        return string.Format(GetString.Get("txt_redirectMessageFail"), FromOperator);
                    case RedirectStatus.Request:
                        return string.Format(GetString.Get("txt_redirectMessageRequest"), ToOperator);
                    default:
                        return string.Empty;
                }
            }
        }

        [DataMember]
        public string Message { get; set; }
    }
}
