/*
 * Keeps the ordered notification list for one visitor's chat. Add is the entry point. It drops
 * notifications whose Id is already present and parks corrections until the text message they
 * target arrives. It handles a lone incoming typing update in place. Otherwise it merges the batch
 * by order, prunes typing and redirect items, links each item to its predecessor and applies
 * pending corrections. The list starts with a history block and a personal invitation. Supervisor
 * typing is one reused item that a three-second timer removes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using DesktopClient.Logic;
using DesktopClient.Model;
using DesktopClient.Network;

namespace DesktopClient.View
{
    public class MessageManager
    {
        private readonly DynamicLog _log = new DynamicLog("MessageManager");
        private readonly HistoryBlock _historyBlock;
        private readonly PersonalInvitation _personalInvitation;

        private readonly SupervisorTyping _supervisorTyping = new SupervisorTyping();
        private DispatcherTimer _supervisorTypingTimer;
        private bool _supervisorTypingShown;

        /// <summary>
        /// Corrections whose target message has not arrived yet; re-sorted on each Add and retried
        /// every time Add runs.
        /// </summary>
        private List<CorrectionMessage> _pendingCorrections = new List<CorrectionMessage>();

        internal MessageManager(Visitor visitor)
        {
            Visitor = visitor;
            _historyBlock = new HistoryBlock();
            _personalInvitation = new PersonalInvitation();
            Notifications = new ObservableCollectionExtended<BaseNotification>()
                                {
                                    _historyBlock,
                                    _personalInvitation
                                };
            // The history block's command calls back into UpdateHistory with the requested limit.
            _historyBlock.UpdateHistory = new RelayCommand<string>(UpdateHistory);
        }

        public DynamicLog DynamicLog
        {
            get { return _log; }
        }

        public Visitor Visitor { get; private set; }

        public ObservableCollectionExtended<BaseNotification> Notifications { get; private set; }

        public void ShowPersonalInvitation()
        {
            // The Contains check keeps the single invitation instance from being listed twice.
            if (!Notifications.Contains(_personalInvitation))
            {
                Add(_personalInvitation);
            }
        }

        public void HidePersonalInvitation()
        {
            Remove(_personalInvitation);
        }

        /// <summary>
        /// Changes the caller's list: duplicates and corrections are removed from it, so a
        /// read-only IList would throw on Remove.
        /// </summary>
        public void Add(IList<BaseNotification> notifications)
        {
            // Checks against both the current list and earlier items in the batch. Example:
            // current Ids {A}, batch [A, B, B'] with B' sharing B's Id gives [B].
            var idSet = new HashSet<Guid>(Notifications.Select(c => c.Id));
            foreach (var notification in notifications.ToList())
            {
                if (idSet.Contains(notification.Id))
                {
                    notifications.Remove(notification);
                }
                else
                {
                    idSet.Add(notification.Id);
                }
            }

            var corrections = notifications.OfType<CorrectionMessage>().ToList();
            _pendingCorrections.AddRange(corrections);
            // Sorting with OrderBy(c => c) uses the default comparer, so notifications must be
            // comparable or this throws.
            _pendingCorrections =  _pendingCorrections.OrderBy(c => c).ToList();
            foreach (var correction in corrections)
            {
                notifications.Remove(correction);
            }
            // A batch of only duplicates or corrections still applies corrections to messages
            // already shown.
            if (!notifications.Any())
            {
                ManageCorrections();
                return;
            }

            // For a lone incoming Typing, empty text removes the current indicator, non-empty text
            // updates the existing one in place, and with none it is added; Merge and pruning are
            // skipped.
            if (notifications.Count == 1 && notifications[0] is Typing && notifications[0].IsIncoming)
            {
                var newTyping = (Typing)notifications[0];
                var oldTyping = (Typing) Notifications.LastOrDefault(c => c is Typing && c.IsIncoming);

                if (string.IsNullOrEmpty(newTyping.Message))
                {
                    //Удаление экрана "набора"
                    if (oldTyping != null) 
                        Notifications.Remove(oldTyping);
                }
                else if (oldTyping != null)
                {
                    //Посетитель набирает текст:
                    oldTyping.Message = newTyping.Message;
                    // Copying the Id means later duplicate checks match the newest typing update.
                    oldTyping.Id = newTyping.Id;
                    oldTyping.OrderIndex = newTyping.OrderIndex;
                    oldTyping.TimeStamp = newTyping.TimeStamp;
                }
                else
                {
                    //Экран набора
                    Notifications.Add(newTyping);
                }

                SetPreviousMessage();
                return;
            }
            
            // Seven or more items suspend change notifications and end with one Reset instead of
            // one event per insertion.
            var freeze = notifications.Count >= 7;
            if (freeze) Notifications.Freeze();

            Merge(notifications);

            // Typings and redirects are pruned after the merge so newly merged ones are seen,
            // links are set after the removals, and corrections come last so freshly merged text
            // messages can be matched.
            RemoveOldTypings();
            ManageRedirects();
            SetPreviousMessage();
			ManageCorrections();

            if (freeze) Notifications.Unfreeze(NotifyCollectionChangedAction.Reset);
        }

        private void ManageCorrections()
        {
            foreach (var correction in _pendingCorrections.ToList())
            {
                // A correction stays pending until the TextMessage whose MessageId it corrects
                // appears; only the first match is changed.
                var originalMessage = Notifications.OfType<TextMessage>().FirstOrDefault(c => c.MessageId == correction.CorrectionOf);
                if (originalMessage != null)
                {
                    _pendingCorrections.Remove(correction);
                    originalMessage.IsCorrected = true;
                    originalMessage.OriginalMessage = originalMessage.Message;
                    originalMessage.Message = correction.Message;
                    correction.Original = originalMessage;
                }
            }
        }

        private void UpdateHistory(string limit = null)
        {
            _historyBlock.UpdateAvailability(limit);
            Visitor.UpdateMessages(limit, string.IsNullOrEmpty(limit));
        }

        private void ManageRedirects()
        {
            // Snapshots with ToList because removing while enumerating the collection itself would
            // throw; every redirect is dropped after each merge.
            foreach (var redirect in Notifications.ToList().OfType<Redirect>())
            {
                Notifications.Remove(redirect);
            }
        }

        /// <summary>
        /// Redirects, visual redirects and the invitation are skipped, so they are neither linked
        /// nor used as predecessors. Example: [History, Invitation, T1, T2] gives T1 → History and
        /// T2 → T1.
        /// </summary>
        private void SetPreviousMessage()
        {
            if(!Notifications.Any())
                return;
            
            BaseNotification previousMessage = null;
            foreach (var currentMessage in Notifications)
            {
                if (currentMessage is Redirect || currentMessage is VisualRedirect || currentMessage is PersonalInvitation)
                    continue;

                currentMessage.PreviousMessage = previousMessage;
                previousMessage = currentMessage;
            }
        }

        public void Add(BaseNotification notification)
        {
            Add(new List<BaseNotification> {notification});
        }

        private void RemoveOldTypings()
        {
            // Only the newest incoming item by TimeStamp may stay, and only if it is a Typing with
            // non-blank text; every other Typing, incoming or not, is removed.
            var lastIncoming = Notifications.Where(c => c.IsIncoming).OrderByDescending(c => c.TimeStamp).FirstOrDefault();
            var hasTyping = lastIncoming is Typing && !string.IsNullOrWhiteSpace(((Typing)lastIncoming).Message);

            foreach (var c in Notifications.ToList())
            {
                if (c is Typing && (!hasTyping || c != lastIncoming))
                    Notifications.Remove(c);
            }
        } 

        /// <summary>
        /// Inserts each sorted new item before the first existing element it does not reach. The
        /// scan resumes where the last insert stopped, which relies on the list already being
        /// sorted by the same ordering.
        /// </summary>
        private void Merge(IList<BaseNotification> newList)
        {
            if(!newList.Any())
                return;

            var updateList = new HashSet<Guid>(Notifications.Select(c => c.Id).Intersect(newList.Select(c => c.Id)));
            var l = Notifications;

            var actualList = newList.OrderBy(c=>c).ToList();
            var position = 0;
            foreach (var n in actualList)
            {
                if (updateList.Contains(n.Id))
                    continue;

                var inserted = false;
                while (position < l.Count)
                {
                    var s = l[position++];
                    // Ties go after existing items. Example: list [1,3,5] and new [2,6]: 2 goes
                    // before 3, giving [1,2,3,5]; the scan resumes at 3, and 6 passes 3 and 5 and
                    // is appended.
                    if (!(n >= s))
                    {
                        l.Insert(position - 1, n);
                        inserted = true;
                        break;
                    }
                }
                
                if(!inserted)
                {
                    l.Add(n);
                }
            }
             
        }

        public void Remove(BaseNotification notification)
        {
            Notifications.Remove(notification);
        }

        public void UpdateHistoryAvailability(DateTime? firstMessageDate)
        {
            if (_historyBlock == null) return;
            _historyBlock.UpdateFirstMessageDate(firstMessageDate);
        }

        /// <summary>
        /// Clearing the flag lets the next SetSupervisorTyping add the item again.
        /// </summary>
        public void ClearSupervisorTyping()
        {
            if (_supervisorTypingTimer != null)
            {
                _supervisorTypingTimer.Stop();
            }
            _supervisorTypingShown = false;
            Remove(_supervisorTyping);
        }

        /// <summary>
        /// Each call restarts the three-second timer, so the indicator stays while calls keep
        /// coming and vanishes three seconds after the last. The timer is created lazily on first
        /// use.
        /// </summary>
        public void SetSupervisorTyping()
        {
            if (_supervisorTypingTimer == null)
            {
                _supervisorTypingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                _supervisorTypingTimer.Tick += (sender, args) => ClearSupervisorTyping();
            }
            _supervisorTypingTimer.Stop();
            _supervisorTypingTimer.Start();
            _supervisorTyping.TimeStamp = DateTime.Now;
            _supervisorTyping.Visitor = Visitor;
            // While shown, only the timestamp is refreshed; the item keeps its earlier position in
            // the list.
            if (_supervisorTypingShown) return;

            _supervisorTypingShown = true;
            Add(_supervisorTyping);
        }
    }
}
