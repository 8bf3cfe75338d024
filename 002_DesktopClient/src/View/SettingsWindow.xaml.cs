/*
 * Runs the settings dialog: the constructor loads the current application settings into the
 * window's controls, and OK_Click writes the edited values back, saves them and refreshes the
 * visitor list, the main window and the tray icon. The static Show opens NewSettingsWindow modally
 * and, once it closes, nudges the main window's tab control into a fresh layout. The small item
 * classes below are the row types for the column checklist and the sort combo boxes, and
 * SelectedPreference is a converter that shows an element only for one integer value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DesktopClient.Logic;
using DesktopClient.Model;
using DesktopClient.Views.Dialogs;

namespace DesktopClient.View
{
    public partial class SettingsWindow
    {
        /// <summary>
        /// ShowDialog blocks until the dialog closes, and the Closed handler then runs the
        /// tab-control layout trick on the main window.
        /// </summary>
        public static void Show()
        {
            var settingsWindow = new DesktopClient.Views.Dialogs.NewSettingsWindow();
            settingsWindow.Closed += (sender, args) => IdiotDirtyTrickToRemoveTabControlLayoutBug();
            settingsWindow.ShowDialog();
        }

        /// <summary>
        /// After an UpdateLayout pass, collapses and re-shows the container of the first tab item
        /// on the UI thread; returns early when there are no tabs or that container has not been
        /// generated.
        /// </summary>
        private static void IdiotDirtyTrickToRemoveTabControlLayoutBug()
        {
            App.UI.InvokeUpdateLayout();
            var control = App.UI.MainWindow.tabLayout.tabControl;
            if (control.Items.Count == 0)
                return;
            var item = control.Items[0];
            var container = control.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
            if (container == null)
                return;
            // Changing Visibility invalidates the element's layout, so this pair forces a new
            // layout pass while leaving the container visible.
            App.Miscalenious.DoOnUIThreadAsync(() => { container.Visibility = Visibility.Collapsed; container.Visibility = Visibility.Visible; });
        }

        public SettingsWindow()
        {
            InitializeComponent();
            // Any saved value other than "Left" leaves the left option unchecked, matching
            // OK_Click, which writes "Top" in that case.
            rbHeaderLocationLeft.IsChecked = App.Settings.TabsHeaderLocation == "Left";
            
            // Only VisitorDetails columns are offered; Create returns null for keys with no entry
            // in Visitor.Properties, and those rows are dropped.
            _visitorListColumns = App.Visitors.Columns
                .Where(c => c.Value.GroupName == VisitorColumnGroups.VisitorDetails)
                .Select(c => ColumnSelectionItem.Create(c.Key, c.Value)).Where(c => c != null).ToList();
            this.columnList.ItemsSource = _visitorListColumns;

            InitializeClientNames();
            InitializeSorting();
        }

        /// <summary>
        /// Lists every VisitorSortColumns value except CustomFields under its localized description
        /// and preselects the one whose name equals the saved SortColumn string, else the first. In
        /// the direction combo, index 0 means ascending (true) and index 1 descending (false), so
        /// the saved bool maps straight to an index.
        /// </summary>
        private void InitializeSorting()
        {
            SortColumnItem selected = null;
            var columns = new List<SortColumnItem>();
            foreach (VisitorSortColumns e in Enum.GetValues(typeof(VisitorSortColumns)))
            {
                if(e == VisitorSortColumns.CustomFields)
                    continue;
                string str = GetString.Get(e.GetDescription());
                var item = new SortColumnItem() { Column = e, Name = str };
                if (App.Settings.SortColumn == e.ToString())
                    selected = item;
                columns.Add(item);
            }
            cmbSortColumns.ItemsSource   = columns;
            cmbSortColumns.SelectedItem = selected ?? columns.FirstOrDefault();

            cmbSortDirections.ItemsSource = new List<SortDirectionItem>
                                                {
                                                    new SortDirectionItem() { Direction = true, Name = GetString.Get("sort_asc") },
                                                    new SortDirectionItem() { Direction = false, Name = GetString.Get("sort_desc") }
                                                };
            cmbSortDirections.SelectedIndex = App.Settings.SortDirection ? 0 : 1;
        }

        private void InitializeClientNames()
        {
            var clientNames = App.UI.CustomFields.GetClientNameFields();
            this.cmbClientName.ItemsSource = clientNames;
            this.cmbClientName.DisplayMemberPath = "Name";
            // Falls back to the first field when the current name field is not among the offered
            // choices.
            this.cmbClientName.SelectedItem = clientNames.FirstOrDefault(c => c.Field == App.UI.CustomFields.SelectedNameField.Field) ?? clientNames.FirstOrDefault();
        }

        /// <summary>
        /// Stores the chosen name field, then recomputes the display name and custom field values
        /// of each Visitor in the router's list so shown names follow the new choice, and finally
        /// persists the custom columns.
        /// </summary>
        private void SaveClientName()
        {
            App.UI.CustomFields.SelectedNameField = this.cmbClientName.SelectedItem as DesktopClient.Views.Controls.VisitorsTab.ClientNameField;
            foreach (var visitor in App.Router.VisitorList.OfType<Visitor>())
            {
                visitor.UpdateDisplayName();
                foreach (var customColumn in visitor.CustomFields)
                    customColumn.Update();
            }
            App.UI.CustomFields.SaveCustomColumns();
        }

        private readonly List<ColumnSelectionItem> _visitorListColumns;

        /// <summary>
        /// Bindings are flushed first so pending text box edits reach the settings before Save.
        /// Column visibility is applied before SaveColumns and RecalculateWidth so both see the new
        /// state. The sort column is mirrored into settings as its enum name, the form
        /// InitializeSorting reads back. The casts rely on both combos having a selection, which
        /// InitializeSorting sets up. Setting DialogResult closes the dialog.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Utils.UpdateBindingSources(this.settingsContentControl); // force all textboxes to update their bindings

            _visitorListColumns.ForEach(a => a.Apply());
            App.Settings.TabsHeaderLocation = rbHeaderLocationLeft.IsChecked == true ? "Left" : "Top";
            SaveClientName();
            App.Visitors.SaveColumns();
            App.Visitors.SortColumn = ((SortColumnItem)cmbSortColumns.SelectedItem).Column;
            App.Settings.SortColumn = App.Visitors.SortColumn.ToString();
            App.Settings.SortDirection = ((SortDirectionItem)cmbSortDirections.SelectedItem).Direction;
            if(App.Settings.SortingEnabled)
                App.BusinessLog.VisitorListSorting.RegisterUsage();
            App.Settings.Save();
            App.Visitors.RecalculateWidth();
            App.UI.VisitorListControl.UpdateFiltersImmidiately();
            App.UI.UpdateTrayIcon();
            DialogResult = true;
        }

        private void NavigateToFinances(object sender, RoutedEventArgs e)
        {
            Utils.OpenLink("cabinet_url/finances");
        }
    }

    public class SortDirectionItem
    {
        public string Name { get; set; }
        public bool Direction { get; set; }
    }

    /// <summary>
    /// One row of the column checklist; IsChecked is only copied to the column by Apply, so
    /// cancelling leaves columns untouched.
    /// </summary>
    public class ColumnSelectionItem
    {
        public string Text { get; set; }
        public VisitorColumn Column { get; set; }
        public bool IsChecked { get; set; }
        public bool IsEnabled { get; set; }

        public static ColumnSelectionItem Create(string key, VisitorColumn value)
        {
            var property = Visitor.Properties.FirstOrDefault(c => c.Key == key);
            // FirstOrDefault returns a default pair with a null Key when nothing matches, which is
            // the not-found test here.
            if (property.Key == null)
                return null;
            return new ColumnSelectionItem(property, value);
        }

        protected ColumnSelectionItem(KeyValuePair<string, PropertyDescriptionAttribute> property, VisitorColumn column)
        {
            Column = column;
            Text = GetString.Get(property.Value.Description);
            IsChecked = column.Visibility == Visibility.Visible;
            IsEnabled = App.Features.CustomFields.IsEnabled;
        }

        public void Apply()
        {
            Column.Visibility = IsChecked ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Visible only when the integer's string form equals Parameter: value 2 with parameter "2"
    /// gives Visible, with "02" gives Collapsed.
    /// </summary>
    public class SelectedPreference : GenericValueConverter<int, Visibility>
    {
        public SelectedPreference()
        {
        }

        public SelectedPreference(string parameter) : base(parameter)
        {
        }

        protected override Visibility Convert(int value)
        {
            if (value.ToString() != Parameter)
                return Visibility.Collapsed;
            return Visibility.Visible;
        }
    }

    public class SortColumnItem
    {
        public string Name { get; set; }
        public VisitorSortColumns Column { get; set; }
    }
}
