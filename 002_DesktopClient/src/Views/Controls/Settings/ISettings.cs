using System.Windows.Controls;


namespace DesktopClient.Views.Controls.Settings {
    /// <summary>
    /// Load reads values into the settings view and Save writes them back.
    /// </summary>
    public interface ISettings {

        /// <summary>
        /// Загрузить значения
        /// </summary>
        void Load();

        /// <summary>
        /// Сохранить значения
        /// </summary>
        void Save();        
    }
}
