/*
 * A WPF items control for a nested popup menu: each generated container is a PopupItem, which is
 * cast to BasePopupMenuItem and linked back to its parent through Host. SelectedItem holds the
 * selection. Changing it clears the old container's Selected flag, sets the new one's, and raises
 * OnSelectionChanged. Arrow keys go through ProcessKey. Up and down move the selection with
 * wraparound, and left and right close or open the selected item's submenu, recursing into
 * whichever nested level is open. CurrentItem names the focused data item and is copied up the
 * Host chain by SetCurrent. Closing the menu clears it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;

namespace DesktopClient.Controls.PopupMenu {
  public class BasePopupMenuItem : HeaderedItemsControl {
    /// <summary>
    /// No default value is given, so IsOpen starts false. Every change runs IsOpenUpdate, which
    /// acts only on closing.
    /// </summary>
    public static readonly DependencyProperty IsOpenProperty =
      DependencyProperty.Register("IsOpen", typeof(Boolean), typeof(BasePopupMenuItem),
        new PropertyMetadata(IsOpenCallback));

    public static readonly DependencyProperty IsSubmenuOpenProperty =
      DependencyProperty.Register("IsSubmenuOpen", typeof(Boolean), typeof(BasePopupMenuItem),
        new PropertyMetadata(false));

    public static readonly DependencyProperty CurrentItemProperty =
      DependencyProperty.Register("CurrentItem", typeof(object), typeof(BasePopupMenuItem),
        new PropertyMetadata(null));

    /// <summary>
    /// The callback fires on both true and false transitions, so deselecting also runs
    /// SelectedUpdate.
    /// </summary>
    public static readonly DependencyProperty SelectedProperty =
      DependencyProperty.Register("Selected", typeof(Boolean), typeof(BasePopupMenuItem),
        new PropertyMetadata(SelectedCallback));

    /// <summary>
    /// The value may be a data item or a PopupItem that is its own container. The callback first
    /// unmarks the old value's container, then marks the new one.
    /// </summary>
    public static readonly DependencyProperty SelectedItemProperty =
      DependencyProperty.Register("SelectedItem", typeof(object), typeof(BasePopupMenuItem),
        new PropertyMetadata(SelectedItemCallback));

    private static void IsOpenCallback(DependencyObject d, DependencyPropertyChangedEventArgs e) {
      BasePopupMenuItem popupItem = (BasePopupMenuItem) d;
      popupItem.IsOpenUpdate();
    }

    /// <summary>
    /// Backing delegate for OnSelectionChanged; null when nobody subscribed.
    /// </summary>
    Action changed;
    /// <summary>
    /// Parent menu level, assigned in PrepareContainerForItemOverride; stays null on the top-level
    /// menu.
    /// </summary>
    protected BasePopupMenuItem Host;

    void IsOpenUpdate() {
      if (IsOpen) {
        return;
      }
      CurrentItem = null;
    }

    public bool IsOpen {
      get { return (Boolean)GetValue(IsOpenProperty); }
      set { SetValue(IsOpenProperty, value); }
    }

    public bool IsSubmenuOpen {
      get { return (Boolean)GetValue(IsSubmenuOpenProperty); }
      set { SetValue(IsSubmenuOpenProperty, value); }
    }

    public object CurrentItem {
      get { return GetValue(CurrentItemProperty); }
      set { SetValue(CurrentItemProperty, value); }
    }

    private static void SelectedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e) {
      BasePopupMenuItem menu = (BasePopupMenuItem) d;
      menu.SelectedUpdate();
    }

    /// <summary>
    /// While this item's submenu is open, the nested level owns CurrentItem, so this level leaves
    /// it alone.
    /// </summary>
    void SelectedUpdate() {
      if (!IsSubmenuOpen) {
        SetCurrent(DataContext);
      }
    }

    public bool Selected {
      get { return (Boolean)GetValue(SelectedProperty); }
      set { SetValue(SelectedProperty, value); }
    }

    private static void SelectedItemCallback(DependencyObject d, DependencyPropertyChangedEventArgs e) {
      BasePopupMenuItem menu = (BasePopupMenuItem) d;
      menu.ClearPreviousSelectedItem(e.OldValue);
      menu.SelectedItemChanged();
    }

    void ClearPreviousSelectedItem(object oldValue) {
      // ContainerFromItem returns null when no container was generated for the old item; nothing
      // is unmarked then.
      var old = oldValue is PopupItem? (PopupItem)oldValue : (PopupItem)ItemContainerGenerator.ContainerFromItem(oldValue);
      if (old != null) {
        old.Selected = false;
      }
    }

    protected virtual void SelectedItemChanged() {
      if (SelectedItem != null) {
        var selectedItemContainer = GetSelectedContainer();
        if (selectedItemContainer != null) {
          selectedItemContainer.Selected = true;
        }
      }
      // Raised on every SelectedItem change, including changes to null made by ClearSelection.
      if (changed != null) {
        changed();
      }
    }

    public event Action OnSelectionChanged {
      add {
        changed += value;
      }
      remove {
        changed -= value;
      }
    }

    public object SelectedItem {
      get { return GetValue(SelectedItemProperty); }
      set { SetValue(SelectedItemProperty, value); }
    }

    /// <summary>
    /// Walks the Host chain so that every ancestor level reports the same CurrentItem as the
    /// deepest level.
    /// </summary>
    protected void SetCurrent(object item) {
      CurrentItem = item;
      if (Host != null) {
        Host.SetCurrent(item);
      }
    }

    PopupItem GetSelectedContainer() {
      return SelectedItem is PopupItem ? (PopupItem)SelectedItem : (PopupItem)ItemContainerGenerator.ContainerFromItem(SelectedItem);
    }

    /// <summary>
    /// If the selected item has no container, this returns early and SelectedItem stays set.
    /// Otherwise the item's submenu is closed as well.
    /// </summary>
    public void ClearSelection() {
      if (SelectedItem == null) {
        return;
      }
      PopupItem container = GetSelectedContainer();
      if (container == null) {
        return;
      }
      container.Selected = false;
      container.IsSubmenuOpen = false;
      SelectedItem = null;
    }

    public void SelectFirst() {
      ClearSelection();
      if (Items.Count == 0) {
        return;
      }
      SelectedItem = Items.OfType<object>().First();
    }

    public void SelectLast() {
      ClearSelection();
      if (Items.Count == 0) {
        return;
      }
      SelectedItem = Items.OfType<object>().Last();
    }

    public void SelectNext() {
      if (Items.Count == 0) {
        return;
      }
      // A single, already selected item has nowhere to move, so this avoids a clear-and-reselect
      // cycle.
      if (Items.Count == 1 && SelectedItem == Items[0]) {
        return;
      }
      if (SelectedItem == null) {
        ClearSelection();
        SelectFirst();
        return;
      }
      var selectedItemContainer = GetSelectedContainer();

      // When the selected item's submenu is open, navigation goes to that nested level instead of
      // this one.
      if (selectedItemContainer != null && selectedItemContainer.IsSubmenuOpen) {
        selectedItemContainer.SelectNext();
        return;
      }

      var oldItem = SelectedItem;
      ClearSelection();

      // IndexOf gives -1 if the old item is gone; the increment turns that into 0, selecting the
      // first item. With 3 items and index 2, the wrap sets index 0.
      int index = Items.IndexOf(oldItem);
      if (index >= Items.Count - 1) {
        index = 0;
      } else {
        index++;
      }
      if (index < 0 || index > Items.Count - 1) {
        return;
      }
      SelectedItem = Items[index];
    }

    public void SelectPrevious() {
      if (Items.Count == 0) {
        return;
      }
      if (Items.Count == 1 && SelectedItem == Items[0]) {
        return;
      }
      if (SelectedItem == null) {
        ClearSelection();
        SelectLast();
        return;
      }
      var selectedItemContainer = GetSelectedContainer();

      if (selectedItemContainer != null && selectedItemContainer.IsSubmenuOpen) {
        selectedItemContainer.SelectPrevious();
        return;
      }

      var oldItem = SelectedItem;
      ClearSelection();

      int index = Items.IndexOf(oldItem);
      // Index 0 or -1 wraps to the last item: with 3 items, 0 becomes 2.
      if (index <= 0) {
        index = Items.Count - 1;
      } else {
        index--;
      }
      if (index < 0 || index > Items.Count - 1) {
        return;
      }
      SelectedItem = Items[index];
    }

    /// <summary>
    /// Already selected or container-less items are ignored. Storing ItemFromContainer keeps
    /// SelectedItem a data item even when a container is passed in.
    /// </summary>
    public void Select(object item) {
      PopupItem container = (PopupItem)(item is PopupItem ? item : ItemContainerGenerator.ContainerFromItem(item));
      if (container == null) {
        return;
      }
      if (container.Selected) {
        return;
      }
      ClearSelection();
      SelectedItem = ItemContainerGenerator.ItemFromContainer(container);
    }

    /// <summary>
    /// Descends to the deepest open submenu, then opens the selected child there and selects its
    /// first entry. Returns false when nothing is selected or the selected entry has no children.
    /// </summary>
    public bool OpenSelectedItemSubmenu() {
      PopupItem container = GetSelectedContainer();
      if (container == null) {
        return false;
      }
      if (!container.HasChildren) {
        return false;
      }
      if (container.IsSubmenuOpen) {
        return container.OpenSelectedItemSubmenu();
      }
      container.IsSubmenuOpen = true;
      container.SelectFirst();
      return true;
    }

    /// <summary>
    /// Recurses first, so one call closes only the deepest open submenu. CurrentItem then falls
    /// back to that container's data. Returns true when something was closed.
    /// </summary>
    public bool CloseSelectedItemSubmenu() {
      PopupItem container = GetSelectedContainer();
      if (container == null) {
        return false;
      }
      if (!container.IsSubmenuOpen) {
        return false;
      }
      if (!container.CloseSelectedItemSubmenu()) {
        container.ClearSelection();
        container.IsSubmenuOpen = false;
        container.CurrentItem = null;
        SetCurrent(container.DataContext);
      }
      return true;
    }

    protected override DependencyObject GetContainerForItemOverride() {
      return new PopupItem();
    }

    /// <summary>
    /// Containers can be created after SelectedItem is set, so the Selected flag is seeded here by
    /// Equals against the current selection.
    /// </summary>
    protected override void PrepareContainerForItemOverride(DependencyObject element, object item) {
      base.PrepareContainerForItemOverride(element, item);
      var menuItem = (BasePopupMenuItem)element;
      menuItem.Host = this;
      menuItem.Selected = Object.Equals(item, SelectedItem);
    }

    protected override bool IsItemItsOwnContainerOverride(object item) {
      return item is PopupItem;
    }

    /// <summary>
    /// A click opens the selected item's submenu. The event is marked handled only when a submenu
    /// actually opened.
    /// </summary>
    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e) {
      e.Handled = OpenSelectedItemSubmenu();
    }

    /// <summary>
    /// Bubbles the click up through Host to the top-level menu. At the top level nothing happens
    /// unless a subclass overrides this.
    /// </summary>
    protected virtual void ProcessClick(object item) {
      if (Host != null) {
        Host.ProcessClick(item);
      }
    }

    /// <summary>
    /// Returns true for the four arrow keys even when the move changed nothing, and false for every
    /// other key.
    /// </summary>
    public virtual bool ProcessKey(Key key) {
      if (key == Key.Up) {
        SelectPrevious();
      } else if (key == Key.Down) {
        SelectNext();
      } else if (key == Key.Left) {
        CloseSelectedItemSubmenu();
      } else if (key == Key.Right) {
        OpenSelectedItemSubmenu();
      } else {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Arrow keys stop here as handled. Any other key has Handled reset and goes on to the base
    /// handler.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e) {
      e.Handled = true;
      if (!ProcessKey(e.Key)) {
        e.Handled = false;
        base.OnPreviewKeyDown(e);
      }
    }
  }
}
