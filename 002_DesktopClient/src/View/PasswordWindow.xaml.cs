#region Using Directives

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DesktopClient.Controls;

#endregion

namespace DesktopClient.View
{
	public partial class PasswordWindow : RhWindow
	{
		/// <summary>
		/// Открывает окно смены пароля
		/// </summary>
		/// <param name="callback">Возвращает флаг "true" - нажат OK и пароль</param>
		public static void Show(Action<bool, string> callback = null)
		{
			var form = new PasswordWindow();
			// Runs on Closed, so it fires however the window closes. The flag is true only when OK
			// or Enter set DialogResult, and the typed password is passed either way.
			form.Closed += (s, e) => { if (callback != null) callback(form.DialogResult.GetValueOrDefault() && form.DialogResult != null, form.password.Password);
			};
			form.ShowDialog();
		}

		public PasswordWindow()
		{
			InitializeComponent();
			Loaded += (s, e) => password.Focus();
		}

		#region Event Handlers

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			// Setting DialogResult on a modal window closes it.
			DialogResult = true;
		}

		/// <summary>
		/// Обработака клавишь Esc и Ентера
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Esc_Close(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter) DialogResult = true;
			if (e.Key == Key.Escape) Close();
		}
		#endregion
	}
}
