/*
 * Contract for a chat controller with a current chat that can be closed or updated, a preload
 * holder control, and a chat history.
 */
using System.Windows.Controls;

using DesktopClient.Model;


namespace DesktopClient.Views.Controls {
    /// <summary>
    /// Интерфейс контроллера чатов
    /// </summary>
    public interface IChat {

        void CloseCurrent();

        Chat Current { get; }

        ContentControl ChatPreloadHolder { get; set; }

        Chat RetreiveChatFromHistory();

        void AddChatToHistory(Chat chat);

        void UpdateCurrentChat();

        void SetCurrentChatMessage(string message);
    }
}
