/*
 * Keeps notices grouped by area name, each area in its own ObservableCollection that a view can
 * bind to. Add, AddWarning and AddError build a NotificationMessage through its factory, attach
 * the shared CloseCommand, optionally start a removal timer, then append it to the area's
 * collection. Removal by the Close command or by the timer goes through RemoveMessage, which finds
 * the collection from the message's own Area. NotificationCommands exposes clearing an area as a
 * command routed through App.Notifications.
 */
namespace DesktopClient.Logic
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Input;
    using System.Windows.Threading;
    using DesktopClient.Model;

    public class NotificationHelper
    {
        /// <summary>
        /// Single shared instance; the constructor is protected, so other code can only create
        /// subclasses.
        /// </summary>
        public static readonly NotificationHelper Instance = new NotificationHelper();
        
        /// <summary>
        /// Keyed by area name; entries are never removed, and Clear only empties the collection.
        /// </summary>
        readonly Dictionary<string, ObservableCollection<NotificationMessage>> _items
            = new Dictionary<string, ObservableCollection<NotificationMessage>>();
        
        protected NotificationHelper()
        {
            Commands = new NotificationCommands();
            CloseCommand = new RelayCommand<NotificationMessage>(RemoveMessage);
        }

        /// <summary>
        /// The getter creates and stores an empty collection on first use, so a view binding to
        /// this["sidebar"] before any notice exists gets the same instance that a later Add(...,
        /// "sidebar") fills.
        /// </summary>
        public ObservableCollection<NotificationMessage> this[string key]
        {
            get
            {
                if (!_items.ContainsKey(key))
                    _items[key] = new ObservableCollection<NotificationMessage>();
                return _items[key];
            }
        }

        /// <summary>
        /// The Tick handler stops its own timer, making it one-shot; without that it would call
        /// RemoveMessage again at every interval.
        /// </summary>
        private void RemoveAfter(NotificationMessage message, TimeSpan delay)
        {
            var timer = new DispatcherTimer { Interval = delay };
            timer.Tick += delegate
                {
                    timer.Stop();
                    RemoveMessage(message);
                };
            timer.Start();
        }

        /// <summary>
        /// Close is set before the message is added, so a view showing it already has the command
        /// to remove it.
        /// </summary>
        NotificationMessage _add(string area, TimeSpan? removeAfter, NotificationMessage notification)
        {
            notification.Close = CloseCommand;
            if (removeAfter != null)
                RemoveAfter(notification,(TimeSpan) removeAfter);
            this[area].Add(notification);
            return notification;
        }
        
        /// <summary>
        /// With removeAfter null the notice stays until closed or its area is cleared.
        /// </summary>
        public NotificationMessage Add(string message,
		                               string area= "default", 
		                               TimeSpan? removeAfter = null)
        {
            return _add(area, removeAfter,
                        NotificationMessage.CreateNotification(message, area));
        }

        public NotificationMessage AddWarning(string message,
		                                      string area="default", 
		                                      TimeSpan? removeAfter = null)
        {
            return _add(area, removeAfter, NotificationMessage.CreateWarning(message, area));   
        }

        public NotificationMessage AddError(string message,
		                                    string area="default", 
		                                    TimeSpan? removeAfter = null)
        {
            return _add(area, removeAfter, NotificationMessage.CreateError(message, area));
        }

        public ICommand CloseCommand { get; set; }

        /// <summary>
        /// Relies on message.Area matching the area it was added under; the factories set it from
        /// the same area argument. Removing a message that is already gone does nothing.
        /// </summary>
        void RemoveMessage(NotificationMessage message)
        {
            this[message.Area].Remove(message);
        }

        /// <summary>
        /// Unlike the indexer, an unknown area is not created here.
        /// </summary>
        public void Clear(string area = "default")
        {
            if (!_items.ContainsKey(area))
                return;
            _items[area].Clear();
        }

        /// <summary>
        /// Returns false for an area never used, without creating an entry for it.
        /// </summary>
        public bool Any(string area = "default")
        {
            if (!_items.ContainsKey(area))
                return false;
            return _items[area].Any();
        }

        public NotificationCommands Commands { get; set; }
    }

    /// <summary>
    /// One notice shown in a notification area; Close removes it.
    /// </summary>
    public class NotificationMessage
    {
        public enum Types
        {
            Notification,
            Warning,
            Error
        }

        public string Message { get; private set; }

        public string Area { get; private set; }

        public Types Type { get; private set; }

        public ICommand Close { get; set; }

        public static NotificationMessage CreateNotification(string message, string area)
        {
            return new NotificationMessage { Message = message, Area = area, Type = Types.Notification };
        }

        public static NotificationMessage CreateWarning(string message, string area)
        {
            return new NotificationMessage { Message = message, Area = area, Type = Types.Warning };
        }

        public static NotificationMessage CreateError(string message, string area)
        {
            return new NotificationMessage { Message = message, Area = area, Type = Types.Error };
        }

        /// <summary>
        /// Returning Message lets a plain binding display the text.
        /// </summary>
        public override string ToString()
        {
            return Message;
        }
    }

    public class NotificationCommands
    {
        public NotificationCommands()
        {
            // The command parameter is the area name, forwarded to App.Notifications rather than
            // to the helper that created these commands.
            Clear = new RelayCommand<string>(area
                                             => App.Notifications.Clear(area));
        }

        public ICommand Clear { get; set; }
    }

}
