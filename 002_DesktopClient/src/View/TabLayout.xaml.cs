/*
 * Code-behind for the tab area that holds chat tabs and the visitor list. Every public method
 * forwards to a TabLayoutViewModel, which the control creates and uses as its DataContext. The
 * handlers here close a chat tab on a middle click and keep only chat containers in the filtered
 * tab view.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using DesktopClient.Controls;
using DesktopClient.Logic;
using DesktopClient.Model;

namespace DesktopClient.View
{
    /// <summary>
    /// Interaction logic for TabLayout.xaml
    /// </summary>
    public partial class TabLayout : UserControl
    {
        readonly TabLayoutViewModel _viewmodel;
        public TabLayout()
        {
            InitializeComponent();

            // In the designer no view model is created, so _viewmodel stays null and the
            // forwarding members would throw there.
            if (App.IsDesignMode) return;

            _viewmodel = new TabLayoutViewModel(this);
            DataContext = _viewmodel;
        }

        public VisitorListView VisitorListView { get { return _viewmodel.VisitorListView; } }

        public void OpenChat(Chat chat, bool activate=false, bool cobrowse = false)
        {
            _viewmodel.OpenChat(chat, activate, cobrowse);
        }

        public void CloseAllTabs()
        {
            _viewmodel.CloseAllChatTabs();
        }

        public void UpdateCurrentChat()
        {
            // Forwards to the view model's UpdateCurentChat as named there.
            _viewmodel.UpdateCurentChat();
        }

        private void MouseClicked(object sender, MouseButtonEventArgs e)
        {
            // Only a middle-button press acts; other buttons and releases fall through to normal
            // handling.
            if (e.ButtonState != MouseButtonState.Pressed || e.ChangedButton != MouseButton.Middle) return;
            var grid = (FrameworkElement)sender;
            // The clicked element's Tag must hold its TabItemContainer. Otherwise the click is
            // logged and ignored.
            var container = grid.Tag as TabItemContainer;
            if (container == null)
            {
                Log.Warning(typeof(TabLayout).Name, "Tab should contain TabItemContainer. Cannot process mouse click");
                return;
            }
            if(container.Type != TabItemContainer.Types.Chat) return;
            // Closing goes through App.Router rather than the view model, so the usual chat-close
            // path runs.
            App.Router.CloseChat(container.Chat);
        }

        public void CloseAllOfflineTabs()
        {
            _viewmodel.CloseAllOfflineTabs();
        }

        public void GotoNextUnansweredChat()
        {
            _viewmodel.GotoNextUnansweredChat();
        }

        public void GotoPreviousChat()
        {
            _viewmodel.GotoPreviousChat();
        }

        public void OpenClosedChat()
        {
            _viewmodel.OpenClosedChat();
        }

        public void ShowCallIcon(Visitor visitor)
        {
            _viewmodel.ShowCallIcon(visitor);
        }

        private void FilterVisitorTabs(object sender, FilterEventArgs e)
        {
            // CollectionViewSource filter that accepts only chat containers. The cast throws if
            // the collection holds any other item type.
            var item = (TabItemContainer) e.Item;
            e.Accepted = item.Type == TabItemContainer.Types.Chat;
        }
    }
}
