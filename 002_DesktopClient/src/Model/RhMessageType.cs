using DesktopClient.Classes;

namespace DesktopClient.Model
{
    /// <summary>
    /// Тип сообщения
    /// </summary>
    public enum RhMessageType
    {
        /// <summary>
        /// Одиночное сообщение, не несущее следующей части сообщения
        /// </summary>
        Normal,
        /// <summary>
        /// Сообщение, требующее асинхронного продолжения (TalneDor Script - HTML)
        /// </summary>
        Partial,
        /// <summary>
        /// Ожидающее ответа сообщение
        /// </summary>
        [NotUsed]
        RPC,
        /// <summary>
        /// Сообщение для уведомлений в чате
        /// </summary>
        [NotUsed]
        Notification,
        /// <summary>
        /// Сообщение приглашения
        /// </summary>
        Invitation,
        /// <summary>
        /// Сообщение, несущее данные о координатах мыши
        /// </summary>
        Mouse,
        /// <summary>
        /// Информационное сообщение
        /// </summary>
        Information,
        /// <summary>
        /// Неизвестное сообщение
        /// </summary>
        Unknown,
        /// <summary>
        /// Сообщение, оповещающее о печати пользователем
        /// </summary>
        Typing,
        /// <summary>
        /// Пользовательское сообщение
        /// </summary>
        Custom,

        /// <summary>
        /// Сообщение с командой подключения вебскрипта.
        /// </summary>
        Command,
        /// <summary>
        /// Values follow position, so inserting a member shifts every later one; Cobrowse is
        /// currently 12 and NotifyDepartmentChange is 13.
        /// </summary>
        DesktopCommand,
        /// <summary>
        /// Сообщение с данными для SoapBox
        /// </summary>
        Cobrowse,
        NotifyDepartmentChange
    }
}
