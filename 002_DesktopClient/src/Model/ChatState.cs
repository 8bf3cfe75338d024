/*
 * Tracks the state of one chat as a small state machine. Handlers for received, sent and read
 * messages, incoming calls and marking the chat as not mine move CurrentChatState to a new value.
 * The property setter then raises PropertyChanged for bindings and ChatStateChanged with the new
 * state. Assigning the current value again is ignored, so listeners are notified only on a real
 * change.
 */
using System.ComponentModel;

namespace DesktopClient.Model
{
    public class ChatState : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field of CurrentChatState; writing it directly skips both change events.
        /// </summary>
        public ChatStates chatState;
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        public event System.EventHandler<ChatStateChangedEventArgs> ChatStateChanged;

        public virtual void OnChatStateChanged()
        {
            if (ChatStateChanged != null)
            {
                ChatStateChanged(this, new ChatStateChangedEventArgs(CurrentChatState));
            }
        }

        public ChatStates CurrentChatState 
        {
            get { return chatState; } 
            set
            {
                // Returning early keeps repeated events, such as a second received message, from
                // raising the notifications again.
                if(chatState ==value)
                    return;
                chatState = value;
                // PropertyChanged is raised before ChatStateChanged.
                OnPropertyChanged("CurrentChatState");
                OnChatStateChanged();
            }
        }


        /// <summary>
        /// Кто то ответил и сообщение пришло
        /// </summary>
        public void OnMessageReceived()
        {
            CurrentChatState = ChatStates.Unread;
        }
        /// <summary>
        /// Мы ответили посетителю
        /// </summary>
        public void OnMessageSent()
        {
            // Each listed state becomes Normal after our reply; any other state, such as Call or
            // NotMine, is left unchanged.
            switch (CurrentChatState)
            {
                
                case ChatStates.New:
                case ChatStates.Unread:
                case ChatStates.Unanswered:
                case ChatStates.Normal:
                    CurrentChatState = ChatStates.Normal;
                break;
                default:
                    return;
            }
        }
        /// <summary>
        /// Логика уже назначила ответ не себе прекращаем обработку сообщений 
        /// </summary>
        public void MarkAsNotMine()
        {
            // A chat in the Call state keeps it; every other state becomes NotMine.
            if (CurrentChatState != ChatStates.Call)
            {
                CurrentChatState = ChatStates.NotMine;
            }
        }
        /// <summary>
        /// Мы прочитали чат
        /// </summary>
        public void OnMessageRead()
        {
            // Reading turns Call and New into Normal and Unread into Unanswered, which is read but
            // not yet replied to; other states stay as they are.
            switch (CurrentChatState)
            {
                case ChatStates.Call:
                    CurrentChatState = ChatStates.Normal;
                    break;
                case ChatStates.Unread:
                    CurrentChatState = ChatStates.Unanswered;
                    break;
                case ChatStates.New:
                    CurrentChatState = ChatStates.Normal;
                    break;
            }

            // Runs after the switch on every read, so the counter is refreshed even when the state
            // did not change.
            App.Router.UpdateUnreadMessagesCounter();
        }

        /// <summary>
        /// Нравится -  его вызывает сотрудник
        /// </summary>
        public void OnCallReceived()
        {
            CurrentChatState = ChatStates.Call;
        }


    }

    /// <summary>
    /// Класс который хранит новое состояние данного чата
    /// </summary>
    public class ChatStateChangedEventArgs : System.EventArgs
    {
        public ChatStates NewState { get;  set; }

        public ChatStateChangedEventArgs( ChatStates newState)
        {
            NewState =  newState;
        }

    }
}
