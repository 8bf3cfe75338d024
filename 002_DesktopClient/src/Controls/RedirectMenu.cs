using System;
using System.Windows.Controls;
using DesktopClient.Model;

namespace DesktopClient.Controls
{
    /// <summary>
    /// Menu of a RedirectButton, which sets the department chosen (SelectedItem) and the handler
    /// of a chosen operator (OnClicked). No view places a RedirectButton (chats redirect through
    /// the cmdRedirect menu of the chat tab), so the menu has no template of its own.
    /// </summary>
    public class RedirectMenu : ItemsControl
    {
        public Action<Operator> OnClicked { get; set; }

        public object SelectedItem { get; set; }
    }
}
