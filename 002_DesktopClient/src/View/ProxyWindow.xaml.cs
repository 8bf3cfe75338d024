/*
 * Modal dialog for editing the proxy settings held in App.Settings. The constructor copies the
 * stored values into the controls, and OK_Click writes them back, saves them, and asks
 * App.Connection to reconfigure the proxy. Three connection modes are offered: plain TCP, HTTPS
 * proxy, and BOSH (HTTPS with the BOSH option checked). The BOSH option stays hidden unless it is
 * already in use or F10 is pressed.
 */
#region Using Directives

using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DesktopClient.Controls;
using DesktopClient.Model;
using DesktopClient.Properties;

#endregion

namespace DesktopClient.View
{
	public partial class ProxyWindow : RhWindow
	{
		#region Public Functions

		public static void Show(Window owner = null)
		{
			new ProxyWindow { Owner = owner }.ShowDialog();
		}
		#endregion

		public ProxyWindow()
		{
			InitializeComponent();

			// BOSH is stored as HTTPS plus BOSH, so both radio buttons are checked.
			if (App.Settings.UseBosh)
			{
				rbHTTPS.IsChecked = true;
				rbBosh.IsChecked = true;
			}
			else if (App.Settings.UseHttpsProxy)
			{
				rbHTTPS.IsChecked = true;
				rbBosh.IsChecked = false;
			}
			else
			{
				rbTCP.IsChecked = true;
			}
			rbUseDefault.IsChecked = App.Settings.UseDefaultCredentials;
			txtName.Text = App.Settings.ProxyUserName;
			txtPassword.Password = App.Settings.ProxyUserPassword;
			txtServer.Text = App.Settings.ProxyServer;
			txtPort.Text = App.Settings.ProxyPort.ToString(CultureInfo.InvariantCulture);
			chkAutoProxy.IsChecked = App.Settings.UseAutoProxy;

			PreviewKeyDown += (s, e) =>
			{
				// WPF reports F10 as Key.System, so the real key is read from SystemKey.
				if (e.Key == Key.System && e.SystemKey == Key.F10)
				{
					rbBosh.Visibility = Visibility.Visible;
				}
			};

			rbBosh.Visibility = App.Settings.UseBosh ? Visibility.Visible : Visibility.Hidden;
		}

		#region Private Functions

		private bool Validate(out int port)
		{
			// TryParse leaves port at 0 when the text is not an integer.
			int.TryParse(txtPort.Text, out port);
			return true;
		}

		private static string GetCredentials(string user, string password)
		{
			// For example, user "a" and password "b" give "a:b", which encodes to "YTpi".
			var buff = Encoding.ASCII.GetBytes(string.Format("{0}:{1}", user, password));
			return Convert.ToBase64String(buff);
		}
		#endregion

		#region Event Handlers

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			int port;
			if (!Validate(out port)) return;
			App.Settings.UseDefaultCredentials = rbUseDefault.IsChecked == true;
			// These two flags never both become true; both false means TCP.
			App.Settings.UseHttpsProxy = (rbHTTPS.IsChecked == true && rbBosh.IsChecked != true);
			App.Settings.UseBosh = (rbHTTPS.IsChecked == true && rbBosh.IsChecked == true);
			App.Settings.ProxyUserName = txtName.Text;
			App.Settings.ProxyUserPassword = txtPassword.Password;

			App.Settings.ProxyPort = port;
			App.Settings.ProxyServer = txtServer.Text.Trim();
			App.Settings.ProxyCredentials = GetCredentials(App.Settings.ProxyUserName, App.Settings.ProxyUserPassword);
			App.Settings.UseAutoProxy = chkAutoProxy.IsChecked == true;

			App.Settings.Save();

			// The settings are already saved here, so on failure they stay stored while the dialog
			// remains open.
			if (!App.Connection.ConfigureProxy())
			{
               Log.Information("LoginWindow", "Incorrect proxy settings");
				ExceptionManager.ShowError(GetString.Get("msg_invalid_proxy_settings"));
				return;
			}
			DialogResult = true;
		}
		#endregion
	}
}
