/*
 * Shows the shared visitor cache as a list with a delayed quick-search filter and keyboard
 * navigation. Each keystroke in the filter box restarts a 500 ms timer. When it fires, the text is
 * applied to App.Visitors.LocalCache, or the filter is cleared if the box is empty. Up and Down in
 * the box move the list selection with wrap-around, Escape closes the search and Return opens a
 * chat with the selected visitor. Switching VisitorListQuickSearch off anywhere empties the box,
 * which then clears the filter through the same timer.
 */
namespace DesktopClient.View
{
  using System;
  using System.ComponentModel;
  using System.Diagnostics;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using System.Windows.Markup;
  using System.Windows.Threading;
  using DesktopClient.Model;

  public partial class OfflineVisitorListView : UserControl, INotifyPropertyChanged
  {
    /// <summary>
    /// FilterTextChanged stops and restarts this timer, so the filter runs only once typing has
    /// paused for 500 ms.
    /// </summary>
    private readonly DispatcherTimer timer;

    public OfflineVisitorListView()
    {
      timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };

      this.InitializeComponent();

      // In design mode the control stops after building its visual tree and skips the cache
      // binding and all event subscriptions.
      if (App.IsDesignMode)
      {
        return;
      }

      this.list.ItemsSource = App.Visitors.LocalCache.View;

      this.timer.Tick += (param0, param1) =>
      {
        // Stopping first makes the tick run once per pause in typing instead of repeating every
        // 500 ms.
        this.timer.Stop();

        var filterText = this.txtFilter.Text;

        if (string.IsNullOrEmpty(filterText))
        {
          App.Visitors.LocalCache.ClearFilter();
        }
        else
        {
          App.Visitors.LocalCache.SetFilter(filterText);
        }
      };

      App.Debug.PropertyChanged += (s, e) =>
      {
        if (e.PropertyName == "VisitorListQuickSearch")
        {
          // Setting the text to empty raises FilterTextChanged, so the cache filter is cleared by
          // the timer tick rather than directly here.
          App.Miscalenious.DoOnUIThreadAsync(() =>
          {
            if (!App.Debug.VisitorListQuickSearch)
            {
              this.txtFilter.Text = "";
            }
          });
        }
      };

      this.IsVisibleChanged += (param0, param1) =>
      {
        App.Miscalenious.DoOnUIThreadAsync(() =>
        {
          // The list is collapsed whenever the control is hidden and shown again when it becomes
          // visible.
          this.list.Visibility = this.IsVisible ? Visibility.Visible : Visibility.Collapsed;
        });
      };
    }

    public void UpdateFilters()
    {
      App.Router.RefreshOfflineVisitorList();
    }

    private void VisitorDoubleClick(object sender, MouseButtonEventArgs e)
    {
      // Single clicks are left unhandled so they still reach the list, for example to select an
      // item.
      if (e.ClickCount != 2)
      {
        return;
      }

      var item = sender as Border;
      if (item == null)
      {
        return;
      }

      var visitor = item.Tag as Visitor;
      if (visitor == null)
      {
        return;
      }

      // The event is marked handled only once a Visitor has been found on the clicked item's Tag.
      e.Handled = true;
      this.OpenChat(visitor);
    }

    private void OpenChat(Visitor visitor)
    {
      App.UI.OpenChat(visitor, true, false);
      App.BusinessLog.DoubleClick.RegisterUsage();
    }

    private void FilterTextChanged(object sender, TextChangedEventArgs e)
    {
      this.timer.Stop();
      this.timer.Start();
    }

    private void List_OnScrolledToBottom()
    {
    }

    private void CloseFilter(object sender, RoutedEventArgs e)
    {
      App.Debug.VisitorListQuickSearch = false;
      App.Visitors.LocalCache.ClearFilter();
    }

    private void SelectPrevious(object sender, RoutedEventArgs e)
    {
      if (this.list.Items.Count == 0)
      {
        return;
      }

      // With no selection the first item is chosen; at index 0 the selection wraps to the last
      // item, so with 5 items index 0 becomes 4.
      if (this.list.SelectedIndex == -1)
      {
        this.list.SelectedIndex = 0;
      }
      else if (this.list.SelectedIndex > 0)
      {
        this.list.SelectedIndex -= 1;
      }
      else
      {
        this.list.SelectedIndex = this.list.Items.Count - 1;
      }

      this.list.ScrollIntoView(this.list.SelectedItem);
    }

    private void SelectNext(object sender, RoutedEventArgs e)
    {
      if (this.list.Items.Count == 0)
      {
        return;
      }

      // At the last index the selection wraps to the first item, so with 5 items index 4 becomes
      // 0.
      if (this.list.SelectedIndex == -1)
      {
        this.list.SelectedIndex = 0;
      }
      else if (this.list.SelectedIndex < this.list.Items.Count - 1)
      {
        this.list.SelectedIndex += 1;
      }
      else
      {
        this.list.SelectedIndex = 0;
      }

      this.list.ScrollIntoView(this.list.SelectedItem);
    }

    private void FilterKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Up)
      {
        this.SelectPrevious(sender, e);
      }
      else if (e.Key == Key.Down)
      {
        this.SelectNext(sender, e);
      }
      else if (e.Key == Key.Escape)
      {
        // This clears the filter at once. Switching off VisitorListQuickSearch also empties the
        // box through the debug handler.
        this.CloseFilter(sender, e);
      }
      else if (e.Key == Key.Return)
      {
        var visitor = this.list.SelectedItem as Visitor;
        if (visitor != null)
        {
          // This calls Visitor.OpenChat directly, not this control's OpenChat, so no double-click
          // usage is registered for Return.
          visitor.OpenChat(true, false);
        }
      }
    }

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler PropertyChanged;

    public virtual void OnPropertyChanged(string property)
    {
      if (this.PropertyChanged != null)
      {
        this.PropertyChanged(this, new PropertyChangedEventArgs(property));
      }
    }

    #endregion
  }
}
