/*
 * Represents one entry in a popup menu tree. Hovering selects the entry's data through its host
 * and opens that item's submenu. A left press on an entry with no child items is handled as a
 * click on its data. HasChildren is recomputed whenever the items source is replaced and, for
 * notifying sources, on every collection change through a weak listener.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Input;

using DesktopClient.Classes;

namespace DesktopClient.Controls.PopupMenu
{
    public class PopupItem : BasePopupMenuItem
    {
        #region Properties

        /// <summary>
        /// Defaults to false, so an entry counts as a leaf until UpdateHasChildren runs.
        /// </summary>
        public static readonly DependencyProperty HasChildrenProperty =
            DependencyProperty.Register("HasChildren", typeof (bool), typeof (PopupItem), new PropertyMetadata(false));

        public bool HasChildren
        {
            get { return (bool) GetValue(HasChildrenProperty); }
            set { SetValue(HasChildrenProperty, value); }
        }

        #endregion

        #region Methods

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            Host.Select(DataContext);
            Host.OpenSelectedItemSubmenu();
        }

        /// <summary>
        /// Leaf entries return before the base handler, so the press never gets default handling;
        /// entries with children fall through to it.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (!HasChildren)
            {
                ProcessClick(DataContext);
                return;
            }
            base.OnPreviewMouseLeftButtonDown(e);
        }

        protected override void OnItemsSourceChanged(System.Collections.IEnumerable oldValue, System.Collections.IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            var notifyChanged = ItemsSource as INotifyCollectionChanged;
            if (notifyChanged != null)
            {
                // The action receives the item as its first argument, so the lambda calls through
                // that argument instead of capturing this.
                var listener = new CollectionChangedWeakListener<PopupItem>(this, notifyChanged);
                notifyChanged.CollectionChanged += listener.OnEvent;
                listener.OnEventAction = (i, s, e) => i.UpdateHasChildren();
            }
            UpdateHasChildren();
        }

        void UpdateHasChildren()
        {
            // Counts Items, so an empty collection and a null source both give false.
            HasChildren = Items.Count > 0;
        }

        #endregion
    }
}
