namespace DesktopClient.Views.Controls {
    /// <summary>
    /// Как предъявлять баннер
    /// </summary>
    public enum BannerShowMode {

        /// <summary>
        /// Никогда не предъявлять
        /// </summary>
        Never,

        /// <summary>
        /// Однажды
        /// </summary>
        Once,

        /// <summary>
        /// Каждый запуск программы.
        /// </summary>
        EachLaunch,

        /// <summary>
        ///Каждый вход пользователя в программу.
        /// </summary>
        EachLogin,

        ///<summary>
        ///Каждый период времени.
        ///</summary>
        EveryPeriodOfTime        
    }
}
