using DesktopClient.Classes;

namespace DesktopClient.Model {
    /// <summary>
    /// Исполняемое действие
    /// </summary>
    public enum VisitorCommand
    {
        /// <summary>
        /// Выполнить действие для каждого
        /// </summary>
        ExecuteForEach,          

        /// <summary>
        /// Добавить
        /// </summary>
       Add,                     

        /// <summary>
        /// Удалить
        /// </summary>
        Remove,                 

        /// <summary>
        /// Пометить как не в сети
        /// </summary>
        MarkOffline,            

        /// <summary>
        /// Обновить информацию о количестве посетителей
        /// </summary>
        UpdateOnlineCount,      

        /// <summary>
        /// Принять все редиректы
        /// </summary>
        AcceptAllRedirects,

        /// <summary>
        /// RemoveAll comes last, so the earlier values stay unchanged.
        /// </summary>
        RemoveAll
    }
}
