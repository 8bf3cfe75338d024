using System. ComponentModel;
using System.Windows;
using System.Windows.Media;



namespace DesktopClient.View
{
    /// <summary>
    /// Тип для абстракции привязки таба
    /// </summary>
    public interface ITabItemBindings
    {
        /// <summary>
        /// Both members are get-only, so a tab can read them through this interface but not set
        /// them.
        /// </summary>
        Brush Brush { get; }
        bool IsSelected { get; }
    }
}
