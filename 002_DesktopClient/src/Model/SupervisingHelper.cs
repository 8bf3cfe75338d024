/*
 * Carries supervising traffic inside ordinary operator messages. SupervisingData is serialized,
 * prefixed with a token and sent to an operator. Incoming notifications whose text starts with the
 * token are unwrapped in Push and dispatched by command to a per-visitor hub. The helper keeps the
 * hubs in a dictionary keyed by visitor id. Each hub tracks the operators subscribed to its
 * visitor, sends that visitor's notifications to them, and hands received data to the visitor
 * object. Push and Unwrap do not check the token or the message type, so callers test
 * IsSupervisingData first.
 */
namespace DesktopClient.Model
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    using DesktopClient.Network;

    public class SupervisingHelper
    {
        /// <summary>
        /// Wrap adds this marker, IsSupervisingData tests for it, and Unwrap strips it by its
        /// length.
        /// </summary>
        private const string SupervisingToken = "###supervising###";

        private readonly Dictionary<string, VisitorSupervisingHub> _hubs = new Dictionary<string, VisitorSupervisingHub>();
        public const string ContentType = null;
        public static readonly SupervisingHelper Instance = new SupervisingHelper();

        protected SupervisingHelper()
        {
        }

        /// <summary>
        /// Makes a hub on first access for a known visitor. The check happens outside the lock, so
        /// two threads may both create a hub and the later write wins.
        /// </summary>
        public VisitorSupervisingHub this[string visitorId]
        {
            get
            {
                if (!_hubs.ContainsKey(visitorId))
                {
                    // Create returns the shared default hub when the visitor is not known yet;
                    // that hub is not stored, so the visitor gets its own hub once it is known.
                    var hub = VisitorSupervisingHub.Create(visitorId);
                    if (hub == VisitorSupervisingHub.Default)
                        return hub;
                    lock (_hubs)
                    {
                        _hubs[visitorId] = hub;
                    }
                }

                return _hubs[visitorId];
            }
        }

        //
        // сообщения
        //

        public void SendSubscription(string visitorId, string operatorName)
        {
            // The recipient records the sender of this packet, taken from notification.From, as a
            // subscriber for the visitor. Its hub then sends that visitor's data back to this
            // sender.
            var data = new SupervisingData
            {
                Command = SupervisingCommands.Subscribe,
                VisitorId = visitorId,
            };

            SendData(data, operatorName);
        }

        public void SendUnscription(string visitorId, string operatorName)
        {
            // This mirrors SendSubscription: the recipient removes the sender from the subscriber
            // list of that visitor's hub.
            var data = new SupervisingData
            {
                Command = SupervisingCommands.Unscribe,
                VisitorId = visitorId,
            };

            SendData(data, operatorName);
        }

        private void SendData(SupervisingData data, string operatorName)
        {
            var packet = Wrap(data);
            App.Operators.SendMessageToOperator(operatorName, packet, null, true);
        }

        /// <summary>
        /// Hubs store operators by login, matching the logins SendNotifications sends to. For
        /// example, "op1@host" becomes "op1", a name without '@' is returned unchanged, and null
        /// throws.
        /// </summary>
        private string LoginFromFullName(string operatorFullName)
        {
            var index = operatorFullName.IndexOf('@');
            if (index < 0)
            {
                return operatorFullName;
            }

            return operatorFullName.Substring(0, index);
        }

        /// <summary>
        /// For a visitor not known to App.Visitors, the indexer returns the shared default hub, so
        /// the subscription is applied to it and no per-visitor hub is stored.
        /// </summary>
        public void ReceiveSubscription(string visitorId, string operatorFullName)
        {
            var operatorName = LoginFromFullName(operatorFullName);
            this[visitorId].Subscribe(operatorName);
        }

        public void ReceiveUnscription(string visitorId, string operatorFullName)
        {
            var operatorName = LoginFromFullName(operatorFullName);
            this[visitorId].Unscribe(operatorName);
        }

        /// <summary>
        /// Reading through the indexer first means a known visitor without a stored hub gets one
        /// created, stored and then removed. Dispose clears the hub's visitor, so a hub still
        /// referenced elsewhere then ignores Subscribe, Unscribe, ReceiveData and
        /// SendNotifications.
        /// </summary>
        public void RemoveHub(string visitorId)
        {
            this[visitorId].Dispose();
            lock (_hubs)
            {
                _hubs.Remove(visitorId);
            }
        }

        public bool IsSupervisingData(BaseNotification notification)
        {
            var message = notification as IUserMessage;
            if (message == null)
            {
                return false;
            }

            var text = message.Message;
            // A message with null text, or a notification that is not an IUserMessage, is not
            // treated as supervising traffic.
            return (text != null) && text.StartsWith(SupervisingToken);
        }

        public string Wrap(SupervisingData data)
        {
            var body = App.Serialization.Serialize(data, true);
            // The result is the token followed immediately by the serialized body, with no
            // separator. Unwrap relies on that.
            return string.Format("{0}{1}", SupervisingToken, body);
        }

        public SupervisingData Unwrap(string packet)
        {
            // This assumes the packet starts with the token. A string shorter than the token makes
            // Substring throw.
            var body = packet.Substring(SupervisingToken.Length);
            return App.Serialization.Deserialize<SupervisingData>(body, null, true);
        }

        /// <summary>
        /// The cast throws for a notification that is not an IUserMessage. Commands other than the
        /// four handled here are ignored. Data and SupervisorComment sent to the default hub are
        /// dropped by the hub itself.
        /// </summary>
        public void Push(BaseNotification notification)
        {
            var unwrap = (IUserMessage)notification;
            var packet = unwrap.Message;
            var data = Unwrap(packet);

            switch (data.Command)
            {
                case SupervisingCommands.Subscribe:
                    {
                        ReceiveSubscription(data.VisitorId, notification.From);
                    }

                    break;

                case SupervisingCommands.Unscribe:
                    {
                        ReceiveUnscription(data.VisitorId, notification.From);
                    }

                    break;

                case SupervisingCommands.Data:
                    {
                        this[data.VisitorId].ReceiveData(data);
                    }

                    break;
                case SupervisingCommands.SupervisorComment:
                    {
                        this[data.VisitorId].ReceiveSupervisingData(data);
                    }
                    break;
            }
        }

        public void Clear()
        {
            // The keys are copied first, because RemoveHub removes entries and changing a
            // Dictionary while enumerating it throws.
            var keys = _hubs.Keys.ToList();
            foreach (var visitorId in keys)
            {
                RemoveHub(visitorId);
            }
        }
    }

    /// <summary>
    /// Holds one visitor's supervising state: the operators subscribed to it and the visitor it
    /// sends from and delivers to. Instances come only from Create or the static Default.
    /// </summary>
    public class VisitorSupervisingHub : IDisposable
    {
        internal static readonly VisitorSupervisingHub Default;

        /// <summary>
        /// Default stands for every unknown visitor. ReceiveData and ReceiveSupervisingData compare
        /// by reference against it and ignore it.
        /// </summary>
        static VisitorSupervisingHub()
        {
            Default = new VisitorSupervisingHub();
            Default.Initialize(Visitor.Empty);
        }

        /// <summary>
        /// A visitor id that App.Visitors cannot resolve yields the shared Default rather than a
        /// new hub.
        /// </summary>
        public static VisitorSupervisingHub Create(string visitorId)
        {
            var visitor = App.Visitors.GetById(visitorId);
            if (visitor == null)
            {
                return Default;
            }

            var hub = new VisitorSupervisingHub();
            hub.Initialize(visitor);

            return hub;
        }

        /// <summary>
        /// This private list decides membership and the send targets. The observable collection
        /// mirrors it for display, and Subscribe and Unscribe update both together.
        /// </summary>
        private readonly List<string> _operators = new List<string>();
        public ObservableCollection<string> Operators = new ObservableCollection<string>();

        private Visitor _visitor = null;

        protected VisitorSupervisingHub()
        {
        }

        private void Initialize(Visitor visitor)
        {
            _visitor = visitor;
        }

        /// <summary>
        /// Does nothing after Dispose or for an empty list. With sendToAllOperators, the packet
        /// goes to every operator in App.Operators.List whose OnDesktop is true; otherwise it goes
        /// only to subscribed logins.
        /// </summary>
        public void SendNotifications(List<BaseNotification> notifications, bool sendToAllOperators = false)
        {
            if (_visitor == null)
            {
                return;
            }

            if (!notifications.Any())
            {
                return;
            }

            var data = new SupervisingData
            {
                Command = SupervisingCommands.Data,
                VisitorId = _visitor.Id
            };

            data.SetNotifications(notifications);

            var packet = App.Supervising.Wrap(data);
            var operators = sendToAllOperators ? App.Operators.List.Where(c => c.OnDesktop).Select(c => c.Login).ToList() : _operators;
            foreach (var @operator in operators)
            {
                App.Operators.SendMessageToOperator(@operator, packet, null, true);
            }
        }

        /// <summary>
        /// Sends a single comment to the visitor's current operator rather than to the subscribers.
        /// The receiver routes it through ReceiveSupervisingData.
        /// </summary>
        public void SendSupervisingMessage(TextMessage notification)
        {
            var data = new SupervisingData
            {
                Command = SupervisingCommands.SupervisorComment,
                VisitorId = _visitor.Id
            };

            data.SetNotifications(new List<BaseNotification> { notification });

            var packet = App.Supervising.Wrap(data);
            App.Operators.SendMessageToOperator(_visitor.CurrentOperator, packet, null, true);
        }

        public void Subscribe(string operatorName)
        {
            // Subscribing the same login twice leaves one entry, so both lists stay free of
            // duplicates.
            if (_visitor == null) { Log.Warning("VisitorSupervisingHub", "Supervising failure: visitor is null in Subscribe(). operatorName = " + operatorName); return; }

            if (!_operators.Contains(operatorName))
            {
                _operators.Add(operatorName);
                Operators.Add(operatorName);
            }
        }

        public void Unscribe(string operatorName)
        {
            if (_visitor == null) { Log.Warning("VisitorSupervisingHub", "Supervising failure: visitor is null in Unsubscribe(). operatorName = " + operatorName); return; }

            if (_operators.Contains(operatorName))
            {
                _operators.Remove(operatorName);
                Operators.Remove(operatorName);
            }
        }

        public void ReceiveData(SupervisingData data)
        {
            if (this == Default)
            {
                return;
            }
            // The notifications are deserialized here and passed to the visitor with the Data
            // command, so the visitor can tell them apart from supervisor comments.
            if (_visitor == null) { Log.Warning("VisitorSupervisingHub", "Supervising failure: visitor is null in ReceiveData(). data = " + data ); return; }

            var notifications = data.GetNotifications();
            _visitor.OnSupervisingNotifications(SupervisingCommands.Data, notifications);
        }

        public void ReceiveSupervisingData(SupervisingData data)
        {
            if (this == Default)
            {
                return;
            }

            var notifications = data.GetNotifications();
            _visitor.OnSupervisingNotifications(SupervisingCommands.SupervisorComment, notifications);
        }

        public bool Empty
        {
            // True when no operator is subscribed. Only the private list is checked.
            get { return !_operators.Any(); }
        }

        //
        // IDisposable
        //

        public void Dispose()
        {
            // The operator lists are left as they are; only the visitor link is cleared, which
            // turns the guarded methods into no-ops.
            _visitor = null;
        }
    }
}
