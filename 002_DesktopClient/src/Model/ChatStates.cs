namespace DesktopClient.Model {
    /// <summary>
    /// Виды отображения сообщений в чате
    /// </summary>
    public enum ChatStates {
        /// <summary>
        /// Новое сообщение
        /// </summary>
        New,

        /// <summary>
        /// Непрочитанное
        /// </summary>
        Unread,

        /// <summary>
        /// Неотвеченное сообщение
        /// </summary>
        Unanswered,

        /// <summary>
        /// Обычное сообщение
        /// </summary>
        Normal,
        /// <summary>
        /// NotMine and Call follow Normal, taking values 4 and 5.
        /// </summary>
        NotMine,
        Call,
    }
}
