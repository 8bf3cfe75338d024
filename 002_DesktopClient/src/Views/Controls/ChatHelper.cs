/*
 * Shared helper, reached through Instance, for the chat views. It finds the open chat of the
 * currently selected visitor, closes it, fills its message box, refreshes its messages, and keeps
 * a short back-history of chats. Each action reads App.Visitors.Current at call time and does
 * nothing when no visitor is selected. History entries are weak references, so a chat held only by
 * the history can still be garbage collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using DesktopClient.Model;

namespace DesktopClient.Views.Controls
{
    public class ChatHelper : IChat
    {
        private readonly List<WeakReference> _chatHistory = new List<WeakReference>();
        public static readonly ChatHelper Instance = new ChatHelper();

        protected ChatHelper()
        {}

        public Chat Current
        {
            get
            {
                var visitor = App.Visitors.Current;
                return visitor != null 
                    ? App.Router.OpenChats.FirstOrDefault(c => c.Visitor == visitor) 
                    : null;
            }
        }

        public ContentControl ChatPreloadHolder { get; set; }


        public void CloseCurrent()
        {
            var visitor = App.Visitors.Current;
            if (visitor == null)
                return;

            App.Router.CloseChat(visitor);
        }

        public void SetCurrentChatMessage(string message)
        {
            var visitor = App.Visitors.Current;
            if (visitor == null)
                return;

            if (!visitor.CanSendMessage)
                return;

            App.Visitors.CurrentControl._viewmodel.CurrentMessage.Value = message;
        }

        public Chat RetreiveChatFromHistory()
        {
            Chat chat = null;
            Chat current = App.Chat.Current;

            // Entries are popped from the newest end until a live one that is not the current chat
            // turns up. Dead and current entries are discarded along the way, and the returned
            // entry is removed as well.
            while (chat == null && _chatHistory.Count > 0)
            {
                WeakReference reference = _chatHistory.Last();
                _chatHistory.Remove(reference);

                if(!reference.IsAlive || reference.Target == current)
                {
                    continue;
                }

                chat = reference.Target as Chat;
            }
            return chat;
        }

        public void AddChatToHistory(Chat chat)
        {
            try
            {
                // The oldest entry is dropped once more than 20 are held, so the list holds at
                // most 21.
                if (_chatHistory.Count > 20 && _chatHistory.Count > 0)
                {
                    _chatHistory.Remove(_chatHistory.First());
                }
                _chatHistory.Add(new WeakReference(chat));
            }
            catch (Exception exp)
            {
                ExceptionManager.Error(exp, "TabLayoutViewModel", "AddChatToHistory error");
            }
        }

        public void UpdateCurrentChat()
        {
            if (App.Visitors.Current == null)
                return;
            App.Visitors.Current.UpdateMessages(null, false);
        }
    }
}
