namespace DesktopClient.Model
{
    /// <summary>
    /// Rights of the signed-in operator, filled from the permissions in the init reply.
    /// </summary>
    public class Permissions
    {
        /// <summary>
        /// Whether chats of visitors busy with another operator may be opened
        /// (SHOW_OTHER_OPERATORS_STATS).
        /// </summary>
        public bool CanOpenChatsOfOtherOperators { get; set; }
    }
}
