namespace DesktopClient.Model
{
    /// <summary>
    /// An open chat with one visitor: the visitor and the read/answered state of its tab. Made and
    /// dropped by App.Router (OpenChat, CloseChat), which keeps the open ones in OpenChats.
    /// </summary>
    public class Chat
    {
        public Chat(Visitor visitor)
        {
            ChatState = new ChatState();
            ReassignVisitor(visitor);
        }

        public Visitor Visitor { get; private set; }

        public ChatState ChatState { get; private set; }

        /// <summary>
        /// Moves the chat to another Visitor object of the same person; the old one loses its
        /// chat.
        /// </summary>
        public void ReassignVisitor(Visitor visitor)
        {
            if (Visitor != null && Visitor.Chat == this)
            {
                Visitor.Chat = null;
                Visitor.HasOpenedChat = false;
            }

            Visitor = visitor;
            Visitor.Chat = this;
            Visitor.HasOpenedChat = true;
        }

        public override string ToString()
        {
            return string.Format("Chat {0} {1}", Visitor, ChatState.CurrentChatState);
        }
    }
}
