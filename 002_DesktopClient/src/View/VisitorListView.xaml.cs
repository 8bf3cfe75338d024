/*
 * Shows the visitor list through a sorted, filtered ListCollectionView stored on App.Router, with
 * one header row per chat state mixed in among the visitors. The constructor builds that view
 * first, then sets its sorter and filter predicate, then calls UpdateVisitorList. Only after that
 * does it subscribe to router, header, collection and debug events. Those events re-filter the
 * view, either through App.Router.RefreshVisitorList or by running EditItem/CommitEdit on single
 * items. A quick-search box narrows visitors by text, and keys in that box move the selection or
 * open a chat. NameValueData is a small bindable holder whose Value changes also raise
 * INotifyPropertyChanged.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Media.Animation;
using DesktopClient.ViewModel.Visitors;
using DesktopClient.Model;
using System.Windows.Data;
using System.Windows.Threading;

namespace DesktopClient.View
{
    /// <summary>
    /// Holds a Name, a Template and a bindable Value. A Value change goes through the static
    /// callback into the virtual instance method, which raises PropertyChanged("Value"), so both
    /// dependency-property bindings and INotifyPropertyChanged listeners are told.
    /// </summary>
    public class NameValueData : DependencyObject, INotifyPropertyChanged
    {
        #region Value

        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", 
            typeof(object), typeof(NameValueData), 
            new UIPropertyMetadata("", OnValueChanged));

        /// <summary>
        /// Dependency-property callbacks are static, so this casts the owner back to NameValueData
        /// and returns quietly for any other type.
        /// </summary>
        private static void OnValueChanged(DependencyObject o, 
            DependencyPropertyChangedEventArgs e)
        {
            NameValueData d = o as NameValueData;
            if (d == null) return;
            d.OnValueChanged(e.OldValue, e.NewValue);
        }

        /// <summary>
        /// Virtual so that subclasses can react to Value changes; the base version only forwards
        /// the change as a PropertyChanged notification.
        /// </summary>
        protected virtual void OnValueChanged(object oldValue, object newValue) 
        { 
            OnPropertyChanged("Value"); 
        }

        #endregion

        public string Name { get; set; }
        public string Template { get; set; }
    
        #region PropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        #endregion
    }

    /// <summary>
    /// Interaction logic for VisitorListView.xaml
    /// </summary>
    public partial class VisitorListView : INotifyPropertyChanged
    {
        #region Visitor quick filter

        /// <summary>
        /// Set by FilterTextChanged to true when the filter box holds text. While it is false, the
        /// view's filter predicate skips text matching entirely.
        /// </summary>
        bool _useFilter = false;

        /// <summary>
        /// Case-insensitive substring match of the filter against visitor fields. Id and
        /// DisplayName are checked every time, but each other field counts only when its related
        /// column is visible. Some fields are tied to another field's column: Country to "City",
        /// CurrentPageTitle to "CurrentUrl", Referrer to "Keywords". Example: filter "Par" becomes
        /// "par"; a visitor with City "Paris" matches while the City column is shown, but not once
        /// it is hidden, unless another field matches.
        /// </summary>
        bool VisitorLooksLike(Visitor visitor, string filter)
        {
            filter = filter.ToLower();
            // Looks up the column by key in App.Visitors.Columns, so each key used below must
            // exist in that collection.
            Func<string, bool> visible = key => App.Visitors.Columns[key].Visibility == Visibility.Visible;
            if (visitor.Id != null && visitor.Id.ToLower().Contains(filter))
                return true;
            if (visitor.DisplayName != null && visitor.DisplayName.ToLower().Contains(filter))
                return true;
            if (visitor.CurrentUrl != null && visible("CurrentUrl") && visitor.CurrentUrl.ToLower().Contains(filter))
                return true;
            if (visitor.CurrentOperator != null && visible("CurrentOperatorDisplayText") && visitor.CurrentOperator.ToLower().Contains(filter))
                return true;
            if (visitor.CurrentOperatorDisplayText != null && visible("CurrentOperatorDisplayText") && visitor.CurrentOperatorDisplayText.ToLower().Contains(filter))
                return true;
            if (visitor.Country != null && visible("City") && visitor.Country.ToLower().Contains(filter))
                return true;
            if (visitor.City != null && visible("City") && visitor.City.ToLower().Contains(filter))
                return true;
            if (visitor.Ip != null && visible("Ip") && visitor.Ip.ToLower().Contains(filter))
                return true;
            if (visitor.Os != null && visible("OsWithIcon") && visitor.Os.ToLower().Contains(filter))
                return true;
            if (visitor.Referrer != null && visible("Keywords") && visitor.Referrer.ToLower().Contains(filter))
                return true;
            if (visitor.CurrentPageTitle != null && visible("CurrentUrl") && visitor.CurrentPageTitle.ToLower().Contains(filter))
                return true;
            if (visitor.BrowserName != null && visible("Browser") && visitor.BrowserName.ToLower().Contains(filter))
                return true;
            if (visitor.Organization != null && visible("Organization") && visitor.Organization.ToLower().Contains(filter))
                return true;
            return false;
        }

        #endregion
        #region Update visitor list

        /// <summary>
        /// In live mode the list binds straight to the shared router view. Otherwise it binds a
        /// default view of a new VisitorsCollection built from App.Router.VisitorList. That view
        /// reuses the shared view's CustomSort and Filter, so ordering and filtering rules stay the
        /// same.
        /// </summary>
        public void UpdateVisitorList()
        {
            if (App.Settings.LiveVisitorListUpdate)
            {
                // Default mode
                list.ItemsSource = App.Router.VisitorListSource;
            }
            else
            {
                // Non-live mode
                VisitorsCollection copy = new VisitorsCollection(App.Router.VisitorList);
                // GetDefaultView on the new collection gives a view separate from the router's.
                // The cast to ListCollectionView is what exposes CustomSort.
                var oldView = (ListCollectionView)CollectionViewSource.GetDefaultView(copy);
                oldView.CustomSort = App.Router.VisitorListSource.CustomSort;
                oldView.Filter = App.Router.VisitorListSource.Filter;
                list.ItemsSource = oldView;
            }
        }

        #endregion

        /// <summary>
        /// In design mode only the XAML is built; no App services are touched and no handlers are
        /// attached.
        /// </summary>
        public VisitorListView()
        {
            // Init
            InitializeComponent();
            if (App.IsDesignMode) return;
            // Init all lists
            App.Router.VisitorListSource = (ListCollectionView)CollectionViewSource.GetDefaultView(App.Router.VisitorList);
            App.Router.VisitorListSource.CustomSort = new VisitorSorter();
            // Items are either Visitor or VisitorHeader. Anything else that is not a Visitor fails
            // the header cast with an InvalidCastException.
            App.Router.VisitorListSource.Filter = o =>
            {
                Visitor visitor = o as Visitor;
                if (visitor == null)
                {
                    // Header
                    VisitorHeader header = (VisitorHeader)o;
                    if (header.ChatState == VisitorState.Offline)
                    {
                        // Always hide offline header:
                        return false;
                    }
                    // Header silenced when the list is empty
                    return header.Count > 0 || !string.IsNullOrEmpty(list.FilterText);
                }
                // Regular visitor
                VisitorState state = visitor.ChatState;
                // Offline visitors are always hidden. A visitor is also hidden when its state's
                // header has IsRowsVisible off, whatever the filter text. Example: a Busy visitor
                // under a BusyHeader with IsRowsVisible false returns false before any text check.
                if (state == VisitorState.Offline) return false;
                if (!App.Router.ChatHeader.IsRowsVisible && state == VisitorState.Chat) return false;
                if (!App.Router.OfflineHeader.IsRowsVisible && state == VisitorState.Offline) return false;
                if (!App.Router.BusyHeader.IsRowsVisible && state == VisitorState.Busy) return false;
                if (!App.Router.BrowseHeader.IsRowsVisible && state == VisitorState.Browse) return false;
                // With the General feature disabled, or no filter text, every visible-state
                // visitor passes.
                if (!App.Features.General.IsEnabled) return true;
                if (!_useFilter) return true;
                return string.IsNullOrEmpty(list.FilterText) || VisitorLooksLike(visitor, list.FilterText);
            };
            UpdateVisitorList();
            // Single/full view
            App.Router.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == "VisitorListMode")
                    {
                        UpdateFiltersImmidiately();
                    }
                };
            // Selected visitor
            list.SelectionChanged += (s, e) =>
            {
                OnPropertyChanged("SelectedVisitor");
            };
            // Update items in profile (bug workaround)
            App.Router.VisitorList.CollectionChanged += (s, e) =>
                {
                    if (e.NewItems != null)
                    {
                        foreach (BaseVisitor visitor in e.NewItems.OfType<BaseVisitor>().ToList())
                        {
                            App.Router.VisitorListSource.EditItem(visitor);
                            App.Router.VisitorListSource.CommitEdit();
                        }
                    }
                };
            // Visitor sorting event handler
            Visitor.UpdateVisitorSorting = (Visitor visitor) =>
                {
                    
                    App.Miscalenious.DoOnUIThreadAsync(() =>
                    {
                        App.Router.VisitorListSource.EditItem(visitor);
                        App.Router.VisitorListSource.CommitEdit();
                    });
                };
            // Header visibility
            App.Router.ChatHeader.PropertyChanged += UpdateHeaderVisibility;
            App.Router.BrowseHeader.PropertyChanged += UpdateHeaderVisibility;
            App.Router.BusyHeader.PropertyChanged += UpdateHeaderVisibility;
            App.Router.OfflineHeader.PropertyChanged += UpdateHeaderVisibility;
            // Statistics
            Loaded += delegate
            {
                App.BusinessLog.VisitorListSwitchTime.Finish();

            };
            // Clear filter when search mode is off
            App.Debug.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == "VisitorListQuickSearch")
                    {
                        App.Miscalenious.DoOnUIThreadAsync(() =>
                        {
                            if (!App.Debug.VisitorListQuickSearch)
                            {
                                txtFilter.Text = "";
                            }
                            else
                            {
                                txtFilter.Focus();
                            }
                        });
                    }
                };

            // Fix for weird problem with that hang up an app while a notification is shown
            this.IsVisibleChanged += delegate
            {
                App.Miscalenious.DoOnUIThreadAsync(() =>
                {
                    if (IsVisible)
                        list.Visibility = Visibility.Visible;
                    else
                        list.Visibility = Visibility.Collapsed;
                }, DispatcherPriority.ApplicationIdle, 20);

            };
        }

        /// <summary>
        /// IsRowsVisible affects which visitors pass the filter, so the whole list is refreshed.
        /// Visible only concerns the header rows, so just those are re-evaluated.
        /// </summary>
        private void UpdateHeaderVisibility(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsRowsVisible")
            {
                UpdateFiltersImmidiately();
            }
            else if (e.PropertyName == "Visible")
            {
                UpdateHeaders();
            }
        }

        /// <summary>
        /// EditItem/CommitEdit on each header makes the view re-run the filter and sort for that
        /// header alone.
        /// </summary>
        private void UpdateHeaders()
        {
            foreach (VisitorHeader header in new VisitorHeader[] { 
                App.Router.ChatHeader, 
                App.Router.BusyHeader, 
                App.Router.BrowseHeader, 
                App.Router.OfflineHeader })
            {
                App.Router.VisitorListSource.EditItem(header);
                App.Router.VisitorListSource.CommitEdit();
            }
        }

        public void UpdateFiltersImmidiately()
        {
            App.Router.RefreshVisitorList();
        }

        #region Open visitor line

        /// <summary>
        /// Acts on the second click only. The sender must be a Border whose Tag is a Visitor, and
        /// the event is marked handled only when a chat is opened.
        /// </summary>
        void VisitorDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount != 2) return;
            Border d = sender as Border;
            if (d == null) return;
            Visitor v = d.Tag as Visitor;
            if (v == null) return;
            e.Handled = true;
            OpenChat(v);
        }

        /// <summary>
        /// Busy visitors are opened only with the CanOpenChatsOfOtherOperators permission. Usage is
        /// logged only when the chat is actually opened.
        /// </summary>
        void OpenChat(Visitor visitor)
        {
            // Open
            if (visitor.ChatState == VisitorState.Busy && !App.Permissions.CanOpenChatsOfOtherOperators) return;
            App.UI.OpenChat(visitor, true, false);
            App.BusinessLog.DoubleClick.RegisterUsage();
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        #endregion

        #region No scripts

        /// <summary>
        /// Fades the notification to opacity 0 over 300 ms. The setting is saved as false only
        /// after the animation completes.
        /// </summary>
        private void CloseNoScriptSuggestion_Pressed(object sender, MouseButtonEventArgs e)
        {
            DoubleAnimation anim = new DoubleAnimation { To = 0, Duration = TimeSpan.FromMilliseconds(300) };
            anim.Completed += delegate
            {
                App.Settings.ShowNoVisitorsNotification = false;
            };
            noVisitorsNotification.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        private void Website_Click(object sender, RoutedEventArgs e)
        {
            Utils.OpenLink("cabinet_url/");
        }

        #endregion
        #region Finances

        private void NavigateToFinances(object sender, RoutedEventArgs e)
        {
            Utils.OpenLink("cabinet_url/finances");
        }

        #endregion
        #region View

        private void FilterChanged(object sender, RoutedEventArgs e)
        {
            UpdateFiltersImmidiately();
        }

        #endregion
        #region Templates

        /// <summary>
        /// The detailed/short template choice is stored as the router's VisitorListMode, and the
        /// list is then refreshed.
        /// </summary>
        private void VisitorTemplateChanged(object sender, RoutedEventArgs e)
        {
            App.Router.VisitorListMode = list.IsTemplateDetailed ? VisitorTemplates.Detailed : VisitorTemplates.Short;
            UpdateFiltersImmidiately();
        }

        #endregion

        #region Filter

        /// <summary>
        /// Copies the box text into the list's FilterText and turns text matching on only for
        /// non-empty text. Example: typing "a" sets _useFilter to true; clearing the box sets it
        /// back to false and shows every visitor in a visible state.
        /// </summary>
        private void FilterTextChanged(object sender, TextChangedEventArgs e)
        {
            list.FilterText = txtFilter.Text;
            _useFilter = !string.IsNullOrEmpty(list.FilterText);
            App.Router.RefreshVisitorList();
        }

        /// <summary>
        /// Turns off quick search and clears the text, which removes text filtering.
        /// </summary>
        private void CloseFilter(object sender, RoutedEventArgs e)
        {
            App.Debug.VisitorListQuickSearch = false;
            txtFilter.Text = "";
        }

        #region Keyboard
        #region Keyboard selection

        /// <summary>
        /// Moves the selection up and wraps at the top. Example: with 5 items, index 0 becomes 4,
        /// -1 becomes 0, and an empty list is left alone.
        /// </summary>
        void SelectPrevious(object sender, RoutedEventArgs e)
        {
            if (list.Items.Count == 0) return;
            if (list.SelectedIndex == -1)
            {
                list.SelectedIndex = 0;
            }
            else if (list.SelectedIndex > 0)
            {
                list.SelectedIndex--;
            }
            else
            {
                // Wrap around to the last item
                list.SelectedIndex = list.Items.Count - 1;
            }
            list.ScrollIntoView(list.SelectedItem);
        }

        /// <summary>
        /// Moves the selection down and wraps at the bottom. Example: with 5 items, index 4 becomes
        /// 0 and -1 becomes 0.
        /// </summary>
        void SelectNext(object sender, RoutedEventArgs e)
        {
            if (list.Items.Count == 0) return;
            if (list.SelectedIndex == -1)
            {
                list.SelectedIndex = 0;
            }
            else if (list.SelectedIndex < list.Items.Count - 1)
            {
                list.SelectedIndex++;
            }
            else
            {
                // Wrap around to the first item
                list.SelectedIndex = 0;
            }
            list.ScrollIntoView(list.SelectedItem);
        }

        #endregion
        #region Search

        /// <summary>
        /// Focus stays in the filter box: Up/Down move the list selection and Escape closes the
        /// filter. Return opens a chat only when the selected item is a Visitor, so a selected
        /// header row is ignored.
        /// </summary>
        private void FilterKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up)
            {
                SelectPrevious(sender, e);
            }
            else if (e.Key == Key.Down)
            {
                SelectNext(sender, e);
            }
            else if (e.Key == Key.Escape)
            {
                CloseFilter(sender, e);
            }
            else if (e.Key == Key.Return)
            {
                Visitor visitor = list.SelectedItem as Visitor;
                if (visitor != null)
                {
                    // Open chat
                    visitor.OpenChat(true, false);
                }
            }
        }

        private void TxtFilter_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Log.Warning("", "Test");
        }

        #endregion
        #endregion

        #endregion
    }
}
