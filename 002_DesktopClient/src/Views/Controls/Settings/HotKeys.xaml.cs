/*
 * Builds the hotkey settings page. Load reads five fixed hotkeys from App.Hotkeys, and Save writes
 * them back. A stack of OperatorHotkeyEditor rows holds the redirect hotkeys, one per operator
 * login. The static OperatorsWithHotkeys list is shared by the page and its rows, so each row's
 * combo offers only operators that no row already uses. Load adds a row for each stored login plus
 * one trailing empty row; choosing an operator in that empty row calls OnAdd, which appends a new
 * empty row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DesktopClient.Logic;
using DesktopClient.Model;
using DesktopClient.Views.Dialogs;

namespace DesktopClient.Views.Controls.Settings
{
	public partial class Hotkeys : UserControl, ISettings
	{
		#region Constructor + Member

		/// <summary>
		/// Static, so OperatorHotkeyEditor.Update can read it without a page reference; each
		/// Hotkeys constructor replaces it with a new empty list.
		/// </summary>
		public static List<string> OperatorsWithHotkeys;
		/// <summary>
		/// Set only at the end of Load, so HotkeyChanged ignores the changes Load itself makes
		/// while filling the editors.
		/// </summary>
		private bool _loaded;

		public Hotkeys()
		{
			InitializeComponent();
			Focusable = true;
			TabIndex = 0;
			IsTabStop = true;
			OperatorsWithHotkeys = new List<string>();
		}

		#endregion

		#region ISettings

        /// <inheritdoc />
		public void Load()
        {
			hkQuickResponses.Hotkey = App.Hotkeys.Get(HotkeyAction.OpenQuickResponsesList);
	        hkQuickResponses.HotkeyAction = HotkeyAction.OpenQuickResponsesList;

			hkEdit.Hotkey = App.Hotkeys.Get(HotkeyAction.EditLastMessage);
			hkEdit.HotkeyAction = HotkeyAction.EditLastMessage;

			hkGoto.Hotkey = App.Hotkeys.Get(HotkeyAction.GotoVisitorById);
			hkGoto.HotkeyAction = HotkeyAction.GotoVisitorById;

			hkUnead.Hotkey = App.Hotkeys.Get(HotkeyAction.OpenUnreadChatsList);
			hkUnead.HotkeyAction = HotkeyAction.OpenUnreadChatsList;

			hkCloseOffline.Hotkey = App.Hotkeys.Get(HotkeyAction.CloseAllOfflineTabs);
			hkCloseOffline.HotkeyAction = HotkeyAction.CloseAllOfflineTabs;

			// One row for each login that already has a redirect hotkey, then a null-login row
			// used to pick a new operator.
			foreach (string login in App.Hotkeys.GetActionParameters(HotkeyAction.RedirectToOperator))
			{
				Add(login);
			}
			Add(null);

			UpdateButtons();

			_loaded = true;
        }

        /// <inheritdoc />
		public void Save()
		{
			App.Hotkeys.SetHotKey(HotkeyAction.OpenQuickResponsesList, hkQuickResponses.Hotkey);
			App.Hotkeys.SetHotKey(HotkeyAction.EditLastMessage, hkEdit.Hotkey);
			App.Hotkeys.SetHotKey(HotkeyAction.GotoVisitorById, hkGoto.Hotkey);
			App.Hotkeys.SetHotKey(HotkeyAction.OpenUnreadChatsList, hkUnead.Hotkey);
			App.Hotkeys.SetHotKey(HotkeyAction.CloseAllOfflineTabs, hkCloseOffline.Hotkey);
			// Logins of the rows still shown; the empty trailing row adds null. Each row saves its
			// own hotkey, so this loop only handles rows that are gone.
			var ops = list.Children.Cast<OperatorHotkeyEditor>().Select(c => c.Login).ToList();
			foreach (string login in App.Hotkeys.GetActionParameters(HotkeyAction.RedirectToOperator))
			{
				if (!ops.Contains(login))
				{
					// A stored redirect login with no row left, after a row was removed, loses its
					// hotkey here.
					App.Hotkeys.ClearHotKey(new HotkeyAction(HotkeyAction.RedirectToOperator.Action, login));
				}
			}
		}

		#endregion

        #region Binding

		private void Add(string login)
		{
            var c = new OperatorHotkeyEditor(login) { OnAdd = OnAdd, OnRemove = OnRemove };
			c.PreviewMouseLeftButtonDown += Click;
			list.Children.Add(c);

			// Only real logins are recorded, so the empty row blocks no operator.
			if (!string.IsNullOrEmpty(login))
			{
				OperatorsWithHotkeys.Add(login);
			}
		}
		private void OnAdd()
		{
			// the last is ready to be saved...
			var last = list.Children.OfType<OperatorHotkeyEditor>().Last();
			// The row that raised OnAdd should be the former empty row at the end; the Contains
			// check keeps a login from being listed twice.
			if (!OperatorsWithHotkeys.Contains(last.Login) && !string.IsNullOrEmpty(last.Login))
			{
				OperatorsWithHotkeys.Add(last.Login);
			}

			// we need a new editor...
			Add(null);

			// if there is more than one editor, we need show the remove buttons...
			UpdateButtons();
		}
		private void OnRemove(OperatorHotkeyEditor editor)
		{
			list.Children.Remove(editor);
            UpdateButtons();
			// Dropping the login makes that operator selectable again the next time a combo
			// refreshes its items.
			OperatorsWithHotkeys.Remove(editor.Login);
		}
		private void UpdateButtons()
		{
			// With 3 rows, canDelete is true and only the first 2 get a visible remove button;
			// Take skips the last row, so the empty row never gets one, and a lone row gets none.
			bool canDelete = list.Children.Count > 1;
            foreach (var c in list.Children.Cast<OperatorHotkeyEditor>().Take(list.Children.Count - 1))
                c.UpdateDelete(canDelete);
		}

		private void Click(object sender, MouseButtonEventArgs e)
		{
			// The warning panel binds to whichever row was clicked last.
			panelWarning.DataContext = sender;
		}
        private void ConfigureQuickResponsesHotkeys(object sender, RoutedEventArgs e)
        {
			QuickResponseWindow.Show(null);
        }
		private void WhatIsThis(object sender, RoutedEventArgs e)
		{
			Utils.OpenLink(App.Provider.CurrentSession.HelpUrl + "#visitor_code");
		}

		// just single hotkeys...
		private void HotkeyChanged()
		{
			if (!_loaded)
				return;

			Save();
		}
        #endregion
    }

	public partial class OperatorHotkeyEditor : UserControl
	{
		#region Constructor + Member

		public string Login;
		public Action OnAdd;
		public Action<OperatorHotkeyEditor> OnRemove;

		public OperatorHotkeyEditor(string login = null)
		{
			InitializeComponent();

			// A null or empty login marks the empty selection row.
			Login = login;

			var action = new HotkeyAction {Action = HotkeyAction.RedirectToOperator.Action, Parameter = Login};
			var hotkey = App.Hotkeys.Get(action);

			editor.HotkeyAction = action;
			editor.Hotkey = hotkey;

			Update();

			var op = App.Operators.GetByLogin(Login);
			// DefaultOperator stands for an unknown login, so the raw login is shown instead of a
			// full name.
			string name = ReferenceEquals(op, Operator.DefaultOperator) ? login : op.FullName;
            combo.Text = name;
			text.Text = name;
			if (String.IsNullOrEmpty(Login))
			{
				combo.Visibility = Visibility.Visible;
				text.Visibility = Visibility.Collapsed;
				// The hotkey editor stays disabled until an operator is chosen.
				editor.IsEnabled = false;
			}
			combo.SelectionChanged += SelectionChanged;
			cmdRemove.Click += (s, e) =>
			{
                if (OnRemove != null) 
                    OnRemove(this);
            };

			_loaded = true;
		}

		private void SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var op = (Operator) combo.SelectedItem;
			if (op == null)
			{
			    // A cleared selection resets the row to the unselected state with no hotkey.
			    Login = null;
                editor.Hotkey = Hotkey.None;
				editor.IsEnabled = false;
                return;
			}
			combo.Visibility = Visibility.Collapsed;
			text.Visibility = Visibility.Visible;
			text.Text = op.FullName;

			// Computed before Login is overwritten, so only the first choice in an empty row calls
			// OnAdd; changing the choice later adds no extra row.
			bool newlyAdded = String.IsNullOrEmpty(Login);
            Login = op.Login;

			if (newlyAdded && OnAdd != null) 
				OnAdd();

			editor.IsEnabled = true;
		}

		public void Update()
		{
			// Operators already held by a row are left out. This runs again each time the combo
			// opens (Opened).
			combo.ItemsSource = App.Operators.List.Where(c => !Hotkeys.OperatorsWithHotkeys.Contains(c.Login)).ToList();
		}

		/// <summary>
		/// True when no redirect hotkey is stored for the operator's login.
		/// </summary>
		private bool HasNoHotkey(Operator op)
		{
			var action = new HotkeyAction {Action = HotkeyAction.RedirectToOperator.Action, Parameter = op.Login};
			var hotkey = App.Hotkeys.Get(action);

            return hotkey.IsNone;
		}

        #endregion

        #region Bindings

		public static readonly DependencyProperty WarningProperty =
			DependencyProperty.Register("Warning", typeof(string), typeof(OperatorHotkeyEditor), new PropertyMetadata(null));

		public string Warning
		{
			get { return (string)GetValue(WarningProperty); }
			set { SetValue(WarningProperty, value); }
		}
		private bool _loaded;
		public void Save()
		{
			// A row with no operator chosen has nothing to store.
			if (String.IsNullOrEmpty(Login))
				return;

			// A None hotkey deletes the stored binding instead of saving None.
			if (!editor.Hotkey.IsNone)
			{
				App.Hotkeys.SetHotKey(HotkeyAction.RedirectToOperator.Action, Login, editor.Hotkey);
			}
			else
			{
				App.Hotkeys.ClearHotKey(new HotkeyAction(HotkeyAction.RedirectToOperator.Action, Login));
			}
		}
		public void UpdateDelete(bool canDelete)
		{
            cmdRemove.Visibility = canDelete ? Visibility.Visible : Visibility.Collapsed;
		}

		private void HotkeyChanged()
		{
			if (!_loaded)
				return;

			Save();
		}

		private void Opened(object sender, EventArgs e)
		{
			Update();
		}

		#endregion
	}

	public class ColumnSettingTemplateSelector : DataTemplateSelector
	{
		public DataTemplate Column { get; set; }
		public DataTemplate Custom { get; set; }


		public override System.Windows.DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			// ColumnSelectionItem items get the Column template; all other items, null included,
			// get Custom.
			if (item is DesktopClient.View.ColumnSelectionItem)
				return Column;

            return Custom;
		}
	}
}
