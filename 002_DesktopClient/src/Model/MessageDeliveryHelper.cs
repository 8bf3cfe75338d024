/*
 * Tracks each outgoing message until a delivery confirmation arrives or a timeout expires.
 * Register stores the item under its message ID and starts a one-second timer. When that timer
 * fires, the message is marked in progress, the same timer is rearmed for the 60-second delivery
 * limit, and a second timer starts resending with growing gaps. Confirm stops both timers and
 * reports success; expiry of the delivery limit reports failure. The dictionary is locked for each
 * read and write.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using DesktopClient.Network;
using DesktopClient.Network.Notifications;
using DesktopClient.XMPP.Messages;

namespace DesktopClient.Model
{
    public class MessageDeliveryHelper
    {
        public static readonly MessageDeliveryHelper Instance = new MessageDeliveryHelper();

        /// <summary>
        /// How long a message waits silently before it is marked in progress.
        /// </summary>
        public readonly TimeSpan ProgressTimeout = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Measured from the moment the message is marked in progress, so failure comes about 61
        /// seconds after Register.
        /// </summary>
        public readonly TimeSpan DeliveryTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Gaps between resends. Once the list runs out, the last entry repeats.
        /// </summary>
        public readonly TimeSpan[] ResendTimeouts = new[]
                                                        {
                                                            TimeSpan.FromSeconds(10), 
                                                            TimeSpan.FromSeconds(15), 
                                                            TimeSpan.FromSeconds(15), 
                                                            TimeSpan.FromSeconds(60), 
                                                        };

        private readonly Dictionary<string, Item> _items = new Dictionary<string, Item>();

        protected MessageDeliveryHelper()
        {
        }

        public void Register(BaseNotification notification, RhMessage message, Action<bool, BaseNotification> deliveryCallback, Action<RhMessage> resendCallback)
        {
            // Messages are keyed by ID, so an empty ID is replaced with Mid. Registering the same
            // ID again overwrites the entry and stops the earlier item's timers.
            if (string.IsNullOrEmpty(message.ID))
            {
                message.ID = message.Mid.ToString();
            }

            // Every item starts Silent, so the first tick of its timer moves it to Progress.
            var item = new Item
                           {
                               Message = message,
                               Notification = notification,
                               Callback = deliveryCallback,
                               State = ItemState.Silent,
                               Resend = resendCallback,
                           };

            lock (_items)
            {
                Item previous;
                if (_items.TryGetValue(message.ID, out previous) && previous != null)
                {
                    if (previous.timer != null)
                    {
                        previous.timer.Stop();
                    }
                    if (previous.ResendTimer != null)
                    {
                        previous.ResendTimer.Stop();
                    }
                }
                _items[message.ID] = item;
            }

            StartTimer(item);
            var userMessage = notification as UserMessage;
            if (userMessage != null)
            {
                // Clears an earlier failure, so a message registered again shows as pending.
                userMessage.IsFailed = false;
            }
        }

         public void Confirm(DeliveryNotificationMessage message)
         {
             Item item;
             lock (_items)
             {
                 // Confirmations for unknown IDs, or for items already finished, are ignored.
                 if (!_items.TryGetValue(message.TargetMessageId, out item) || item == null)
                 {
                     return;
                 }
             }

             // The timer is always set, because Register calls StartTimer before an item can be
             // confirmed.
             item.timer.Stop();
             if (item.ResendTimer != null)
             {
                 item.ResendTimer.Stop();
             }

             lock (_items)
             {
                 _items.Remove(message.TargetMessageId);
             }

             var userMessage = item.Notification as UserMessage;
             if (userMessage != null)
             {
                 userMessage.IsInProgress = false;
                 userMessage.IsFailed = false;
                 userMessage.IsGone = false;
             }

             if (item.Callback != null)
             {
                 // The callback runs after the item is removed, so a Register call inside it
                 // starts a fresh entry.
                 item.Callback(true, item.Notification);
             }
         }

         private void StartTimer(Item item)
         {
             // One timer serves both phases. Its Tag carries the item, and TimedOut reads the
             // item's State to tell the phases apart.
             var timer = new System.Windows.Threading.DispatcherTimer
                             {
                                 Interval = ProgressTimeout,
                             };
             timer.Tick += TimedOut;
             timer.Tag = item;
             item.timer = timer;
             timer.Start();
         }

         private void TimedOut(object sender, EventArgs e)
         {
             var timer = (System.Windows.Threading.DispatcherTimer)sender;
             timer.Stop();

             var item = (Item)timer.Tag;
             if (item.State == ItemState.Silent)
             {
                 // First tick, one second after Register: the message is shown as in progress and
                 // the same timer now counts the delivery limit.
                 item.State = ItemState.Progress;
                 var userMessage = item.Notification as UserMessage;
                 if (userMessage != null)
                 {
                     userMessage.IsInProgress = true;
                 }

                 timer.Interval = DeliveryTimeout;
                 timer.Start();
                 // The first resend comes ResendTimeouts[0], 10 seconds, after the message is
                 // marked in progress.
                 var resendTimer = new System.Windows.Threading.DispatcherTimer
                                       {
                                           Interval = GetResendTimeout(item),
                                       };
                 resendTimer.Tick += Resend;
                 resendTimer.Tag = item;
                 item.ResendTimer = resendTimer;
                 resendTimer.Start();
             }
             else
             {
                 // Second tick: the delivery limit has passed, so resending stops and the item is
                 // reported as failed.
                 if (item.ResendTimer != null)
                 {
                     item.ResendTimer.Stop();
                 }
                 
                 lock (_items)
                 {
                     // The item is removed under the ID that Register may have filled in from Mid.
                     _items.Remove(item.Message.ID);
                 }
                 var userMessage = item.Notification as UserMessage;
                 if (userMessage != null)
                 {
                     userMessage.IsInProgress = false;
                     userMessage.IsFailed = true;
                 }
                 if (item.Callback != null)
                 {
                     item.Callback(false, item.Notification);
                 }
             }
         }

        private TimeSpan GetResendTimeout(Item item)
        {
            // Clamps the index to the last entry. Indexes 0, 1, 2 and 3 give 10, 15, 15 and 60
            // seconds, and index 5 also gives 60.
            return item.ResendIndex >= ResendTimeouts.Length ?
                ResendTimeouts[ResendTimeouts.Length - 1] : ResendTimeouts[item.ResendIndex];
        }

        private void Resend(object sender, EventArgs e)
        {
            var timer = (System.Windows.Threading.DispatcherTimer)sender;
            timer.Stop();

            var item = (Item) timer.Tag;
            // The index is raised before the next gap is chosen. From Register at t=0, resends
            // happen at t=11, 26 and 41, and the delivery limit at t=61 stops the timer before the
            // 60-second gap is used.
            item.ResendIndex++;
            timer.Interval = GetResendTimeout(item);

            if (item.Resend != null)
            {
                item.Resend(item.Message);
            }

            timer.Start();
        }
        
        /// <summary>
        /// Silent means waiting out ProgressTimeout; Progress means shown as in progress and
        /// waiting on DeliveryTimeout.
        /// </summary>
        private enum ItemState
        {
            Silent,
            Progress
        }

        /// <summary>
        /// Per-message state held in _items from Register until it is confirmed or fails.
        /// </summary>
        private class Item
        {
            public BaseNotification Notification { get; set; }

            public RhMessage Message { get; set; }

            public Action<bool, BaseNotification> Callback { get; set; }

            public ItemState State { get; set; }

            public System.Windows.Threading.DispatcherTimer timer { get; set; }

            public System.Windows.Threading.DispatcherTimer ResendTimer;

            public Action<RhMessage> Resend;

            /// <summary>
            /// Counts the resends already made and selects the next gap from ResendTimeouts.
            /// </summary>
            public int ResendIndex;
        }
    }
}
