/*
 * Settings page for the visitor list. Load fills the column list, the visitor-name choice, the
 * sort pickers and the offline-cache controls from App.Visitors, App.UI.CustomFields and
 * App.Settings. Save writes the chosen values back and pushes them into the live visitor list, the
 * sorter and the local cache. Save relies on Load having run first, because it reads
 * _visitorListColumns and the combo selections that Load sets up. The slider handler keeps the
 * offline count and size hints in step with the slider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DesktopClient.Logic;
using DesktopClient.Model;
using DesktopClient.Properties;
using DesktopClient.View;
using DesktopClient.Views.Controls.VisitorsTab;

namespace DesktopClient.Views.Controls.Settings
{
	/// <summary>
	///		Chat visible params
	/// </summary>
	public partial class Visitors : ISettings
	{
		#region Fields (1) 

		/// <summary>
		/// Holds only the visitor-details columns built in Load, so Save's Apply loop covers these
		/// and not the custom-field items shown beside them.
		/// </summary>
		private List<ColumnSelectionItem> _visitorListColumns;

		#endregion Fields 
		#region Constructors (1) 

		/// <summary>
		///		Initializes a new instance of the Visitors class.
		/// </summary>
		public Visitors()
		{
			InitializeComponent();
		}

		#endregion Constructors 
		#region Methods (8) 


		// Public Methods (2) 

		/// <summary>
		///		Load
		/// </summary>
		public void Load()
		{
			// Create can return null for a column; those are dropped so the list and Save's Apply
			// loop never meet a null entry.
			_visitorListColumns = (from c in App.Visitors.Columns where c.Value.GroupName == VisitorColumnGroups.VisitorDetails select ColumnSelectionItem.Create(c.Key, c.Value)).Where(c=>c!=null).ToList();
			// A CompositeCollection lets one list control show the built-in columns followed by
			// the custom fields without merging the two sources.
			var catalog = new CompositeCollection
			{
				new CollectionContainer {Collection = _visitorListColumns},
				new CollectionContainer {Collection = App.UI.CustomFields.Items}
			};
			// The custom-field panel is collapsed whenever any custom field exists and shown only
			// when there are none.
			panelCustomField.Visibility = App.UI.CustomFields.Items.Any()?Visibility.Collapsed:Visibility.Visible;
			list.ItemsSource = catalog;
			InitializeClientNames();
			InitializeSorting();

			// Save reads these controls back and treats an unset (null) IsChecked as false.
			rbShowAllVisitors.IsChecked = App.Settings.OfflineUsersOnSeparateTab;
			chkOfflineVisitors.IsChecked = App.Settings.SaveOfflineVisitorsLocally;
			sliderOfflineVisitors.Value = App.Settings.MaxVisitorsInCache;
			rbNotifyAboutNewVisitors.IsChecked = App.Settings.NotifyAboutNewVisitors;
			UpdateOfflineVisitorsCount();
		}

		private void InitializeSorting()
		{
			SortColumnItem selectedSortColumn = null;

			var sort = new List<SortColumnItem>();
			foreach (VisitorSortColumns column in Enum.GetValues(typeof (VisitorSortColumns)))
			{
				// CustomFields is skipped so it can never be offered as a sort column.
				if (column == VisitorSortColumns.CustomFields) continue;
				var columnName = GetString.Get(column.GetDescription());
				var sortColumn = new SortColumnItem
								{
									Column = column,
									Name = columnName
								};

				// The match uses the enum name, which is how Save stores SortColumn; if no name
				// matches, the first entry is selected instead.
				if (App.Settings.SortColumn == column.ToString()) selectedSortColumn = sortColumn;
				sort.Add(sortColumn);
			}

			cmbSorting.ItemsSource = sort;
			cmbSorting.SelectedItem = selectedSortColumn ?? sort.FirstOrDefault();

			cmbSortDirections.ItemsSource = new List<SortDirectionItem>
											{
												new SortDirectionItem {Direction = true, Name = GetString.Get("sort_asc")},
												new SortDirectionItem {Direction = false, Name = GetString.Get("sort_desc")}
											};
			// Index 0 is ascending (Direction true) and 1 is descending, matching the order of the
			// list above.
			cmbSortDirections.SelectedIndex = App.Settings.SortDirection ? 0 : 1;
			UpdateOfflineVisitorsCount();
		}

		private void InitializeClientNames()
		{
			var names = App.UI.CustomFields.GetClientNameFields();
			cmbVisitorName.ItemsSource = names;
			cmbVisitorName.DisplayMemberPath = "Name";
			// Falls back to the first offered name field when the stored one is not in the list,
			// and to null when the list is empty.
			cmbVisitorName.SelectedItem = names.FirstOrDefault(c => c.Field == App.UI.CustomFields.SelectedNameField.Field) ?? names.FirstOrDefault();
		}

		private void SaveClientName()
		{
			App.UI.CustomFields.SelectedNameField = cmbVisitorName.SelectedItem as ClientNameField;
			// Every loaded visitor refreshes its display name and custom columns, so the new name
			// field shows at once.
			foreach (Visitor visitor in App.Router.VisitorList.OfType<Visitor>())
			{
				visitor.UpdateDisplayName();
				foreach (CustomColumn field in visitor.CustomFields)
				{
					field.Update();
				}
			}
			App.UI.CustomFields.SaveCustomColumns();
		}

		/// <summary>
		///		Save
		/// </summary>
		public void Save()
		{
			// Apply pushes each column choice into its column before SaveColumns persists them.
			_visitorListColumns.ForEach(a => a.Apply());
			SaveClientName();

			// True as soon as at least one custom field is visible.
			App.Settings.ShowCustomFields = App.UI.CustomFields.Items.Any(c => c.Visible);

			App.Visitors.SaveColumns();

			// The casts rely on Load having selected an item in each combo.
			App.Visitors.SortColumn = ((SortColumnItem) cmbSorting.SelectedItem).Column;
			App.Settings.SortColumn = App.Visitors.SortColumn.ToString();
			App.Settings.SortDirection = ((SortDirectionItem) cmbSortDirections.SelectedItem).Direction;
			// Usage is logged only when sorting is on; this page does not change SortingEnabled.
			if (App.Settings.SortingEnabled)
				App.BusinessLog.VisitorListSorting.RegisterUsage();

			VisitorSorter.SortDirection = App.Settings.SortDirection;
			VisitorSorter.SortingEnabled = App.Settings.SortingEnabled;
			App.Visitors.RecalculateWidth();
			App.UI.VisitorListControl.UpdateFiltersImmidiately();
			bool? isSaveOffline = chkOfflineVisitors.IsChecked;
			App.Settings.SaveOfflineVisitorsLocally = isSaveOffline.HasValue && isSaveOffline.Value;
			bool? isSeparate = rbShowAllVisitors.IsChecked;
			App.Settings.OfflineUsersOnSeparateTab = isSeparate.HasValue && isSeparate.Value;
			App.Settings.MaxVisitorsInCache = (int)sliderOfflineVisitors.Value;
			bool? isNotify = rbNotifyAboutNewVisitors.IsChecked;
			App.Settings.NotifyAboutNewVisitors = isNotify.HasValue && isNotify.Value;

			// The cache gets its limit and enabled state only after the settings hold the new
			// values.
			App.Visitors.LocalCache.List.MaxCount = App.Settings.MaxVisitorsInCache;
			App.Visitors.LocalCache.SetEnabled(App.Settings.SaveOfflineVisitorsLocally);

		}

		private void AddCustomField(object sender, RoutedEventArgs e)
		{
			// Opens the custom-fields section of the current session's help page.
			Utils.OpenLink(App.Provider.CurrentSession.HelpUrl + "#custom_fields");
		}

		private void SliderOfflineVisitors_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			UpdateOfflineVisitorsCount();
		}

		private void UpdateOfflineVisitorsCount()
		{
			// The slider's ValueChanged can fire during InitializeComponent, before the text
			// blocks exist, so the update is skipped then.
			if (txtOfflineVisitorsHint==null)
			{
				return;
			}
			int value = (int)sliderOfflineVisitors.Value;
			// The size estimate is the count divided by 9.1 and truncated: 1000 gives 109.89,
			// shown as 109.
			int mb = (int) (value/9.1);
			txtOfflineVisitorsHint.Text = value.ToString();
			txtOfflineVisitorsSize.Text = string.Format(GetString.Get("txt_OfflineSize"), mb);
		}
				#endregion Methods 
	}
}
