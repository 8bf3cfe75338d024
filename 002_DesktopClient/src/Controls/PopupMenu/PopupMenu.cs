/*
 * Top-level popup menu for quick-response entries. A chosen data item goes out through the
 * OnCommand event and the bound Command, and the menu then closes. Keys are taken in the preview
 * phase: Escape closes, Return or Right on an entry with a response picks it, and other keys go to
 * the base handling. Selection changes scroll the selected item's container into view.
 */
using System.Windows;
using System.Windows.Input;

using DesktopClient.Logic;
using DesktopClient.Model;


namespace DesktopClient.Controls.PopupMenu
{
    public class PopupMenu : BasePopupMenuItem
    {
        #region Constructors and Destructors

        public PopupMenu()
        {
            DefaultStyleKey = typeof (PopupMenu);
        }

        #endregion

        #region Events

        public event System.EventHandler<EventArgs<QuickResponseAggregateContainer>> OnCommand;

        #endregion

        #region Properties

        public static readonly DependencyProperty TargetProperty =
            DependencyProperty.Register("Target", typeof (UIElement), typeof (PopupMenu), new PropertyMetadata(null));

        public UIElement Target
        {
            get { return (UIElement) GetValue(TargetProperty); }
            set { SetValue(TargetProperty, value); }
        }

        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register("Command", typeof (ICommand), typeof (PopupMenu), new PropertyMetadata(null));

        public ICommand Command
        {
            get { return (ICommand) GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        #endregion

        #region Methods

        protected override void SelectedItemChanged()
        {
            base.SelectedItemChanged();
            if (SelectedItem != null)
            {
                // The cast gives null when there is no container for the item or it isn't a
                // PopupItem, and then nothing is scrolled.
                var container = ItemContainerGenerator.ContainerFromItem(SelectedItem) as PopupItem;
                if (container != null)
                {
                    container.BringIntoView();
                }
            }
        }

        /// <summary>
        /// Runs the command before closing, while the keyboard path in ProcessKey closes first.
        /// </summary>
        protected override void ProcessClick(object item)
        {
            ExecuteCommand(item);
            Close();
        }

        /// <summary>
        /// Returns true when the key was consumed, and a closed menu consumes nothing. Right is
        /// taken only when the current item has a non-null Response; otherwise it falls to the base
        /// handling.
        /// </summary>
        public override bool ProcessKey(Key key)
        {
            if (!IsOpen)
            {
                return false;
            }

            if (key == Key.Escape)
            {
                Close();
            }
            else if (key == Key.Return ||
                     key == Key.Right && CurrentItem != null && ((QuickResponseAggregateContainer) CurrentItem).Response != null)
            {
                // Captured before Close, so the item passed on is the one chosen whatever closing
                // does to the current item.
                object item = CurrentItem;
                Close();
                ExecuteCommand(item);
            }
            else
            {
                return base.ProcessKey(key);
            }
            return true;
        }

        /// <summary>
        /// A null item is dropped by both branches. The event is raised before the command, and the
        /// command runs only when CanExecute accepts the item.
        /// </summary>
        void ExecuteCommand(object item)
        {
            if (OnCommand != null && item!=null)
            {
                OnCommand(this, new EventArgs<QuickResponseAggregateContainer>((QuickResponseAggregateContainer)item));
            }

            if (Command != null && Command.CanExecute(item) && item!=null)
            {
                Command.Execute(item);
            }
        }

        void Close()
        {
            IsOpen = false;
        }

        /// <summary>
        /// Handled is cleared only when ProcessKey did not consume the key, and only then does the
        /// base handler run.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            e.Handled = true;
            if (!ProcessKey(e.Key))
            {
                e.Handled = false;
                base.OnPreviewKeyDown(e);
            }
        }

        #endregion
    }
}
