/*
 * Keeps quick-login entries, grouped as server, then account, then user, and switches the session
 * to one of them. The entries live in an XML file under the user's Personal folder. The
 * constructor loads that file, and AddEntry and RemoveEntry edit the tree and call Save to rewrite
 * the whole file. Double-clicking a user tears down the current session, logs in off the UI thread
 * and finishes in AfterLogin. Closing the window either exits the application or shows the main
 * window again.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DesktopClient.Logic;
using DesktopClient.Model;
using DesktopClient.View;
using DesktopClient.XMPP;

namespace DesktopClient.Views.Dialogs
{
	public partial class ChangeAccountWindow
	{
		#region Fields (2) 

		readonly ObservableCollection<QuickLoginServerData> _data = new ObservableCollection<QuickLoginServerData>();
		private readonly string _filepath;

		#endregion Fields 

		#region Constructors (1) 

		public ChangeAccountWindow()
		{
			InitializeComponent();

			string dir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			_filepath = Path.Combine(dir, @"TalneDor\accounts.xml");
			// With no file, the list stays empty, and an empty collection is passed as the
			// deserialization fallback. Servers are listed in descending order of host name.
			if (File.Exists(_filepath))
			{
				var content = File.ReadAllText(_filepath);
				_data = App.Serialization.Deserialize<ObservableCollection<QuickLoginServerData>>(content, new ObservableCollection<QuickLoginServerData>());
				_data = new ObservableCollection<QuickLoginServerData>(_data.OrderByDescending(c => c.Server));
			}

			tree.ItemsSource = _data;
			// Activating on load brings the dialog to the front.
			Loaded += (sender, args) => Activate();
		}

		#endregion Constructors 

		public static void Show()
		{
			if (App.UI.MainWindow == null)
			{
				return;
			}

			// Blocks the calling thread until the main window is initialized and closes any login
			// window. Only then is the dialog created and shown modally on the UI thread.
			App.UI.MainWindowInitialized.WaitOne();
			LoginWindow.CloseIfOpen();
			
			App.Miscalenious.DoOnUIThreadAsync(() =>
			{
				ChangeAccountWindow wnd = new ChangeAccountWindow();
				wnd.ShowDialog();
			});
		}
	
		#region Methods (7) 

		// Protected Methods (1) 

		protected override void OnClosed(EventArgs e)
		{
			// This also runs after a successful switch; the connection is then up, so the main
			// window is shown again.
			if (!App.Connection.IsConnected || App.UI.MainWindow == null || App.UI.MainWindow.IsClosing)
			{
				App.Exit(false);
			}
			else
			{
				App.UI.ShowMainWindow();
			}
			base.OnClosed(e);
		}

		// Private Methods (6) 

		private void AddEntry(object sender, RoutedEventArgs e)
		{
			int port;
			if (!int.TryParse(txtPort.Text, out port))
			{
				// A port that does not parse, such as an empty box, becomes 443.
				port = 443;
			}

			// Each level is reused when it already exists: a server by host and port, an account
			// by client, a user by login. An existing user keeps its stored password; the typed
			// one is used only for a new user.
			var server = _data.FirstOrDefault(c => c.Server == txtServer.Text && c.Port == port);
			if(server == null)
			{
				server = new QuickLoginServerData() { Server = txtServer.Text, Port = port};
				_data.Add(server);
			}


			var client = server.Accounts.FirstOrDefault(c=>c.Client == txtClient.Text);
			if(client == null)
			{
				client = new QuickLoginAccountData(){Client = txtClient.Text};
				server.Accounts.Add(client);
			}

			var user = client.Users.FirstOrDefault(c=>c.Login == txtLogin.Text);
			if(user == null)
			{
				user = new QuickLoginUserData(){ Login = txtLogin.Text, Password = txtPassword.Text};
				client.Users.Add(user);
			}
			Save();
		}

		private void DoubleClick(object sender, MouseButtonEventArgs e)
		{
			var lb = sender as ListBox;
			if(lb == null)
			{
				return;
			}

			// Each user list box carries its server in Tag, and its selected item is the user.
			var server = (QuickLoginServerData)lb.Tag;
			var usr = (QuickLoginUserData)lb.SelectedItem;
			if (server == null || usr == null)
			{
				return;
			}

			Login(server, usr);
		}

		private void Login(QuickLoginServerData serverData, QuickLoginUserData userData)
		{
			progress.Visibility = Visibility.Visible;
			App.Connection.GoOffline(true);
			App.UI.CloseAllTabs();
			App.Operators.Clear();
			App.Router.ClearVisitors();
			lock (App.Visitors)
			{
				App.Visitors.Clear();
			}

			App.Miscalenious.Async(() =>
			{
				// The login name is lowercased, with null treated as empty. The result callback is
				// marshalled back to the UI thread.
				Views.Controls.MainLayout.LoginControl.Login((userData.Login ?? "").ToLower(), userData.Password, serverData.Server,
				                               serverData.Port, result => App.Miscalenious.DoOnUIThreadAsync(() => AfterLogin(result)));
			});
		}

		private void AfterLogin(LoginResult result)
		{
			App.UI.HideMainWindow();
			App.UI.ShowMainWindow();
			progress.Visibility = Visibility.Hidden;

			// On failure, the result's name is shown and the dialog stays open for another try.
			if (result != LoginResult.Success)
			{
				MessageBox.Show(result.ToString());
				return;
			}

			Close();
			// From the login screen the login callback, which makes closing the main window end
			// the application, never runs.
			DesktopApplication.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
			App.Router.ResetVisitorListRevision();
			// The offline visitors tab shows the new account's cache.
			App.Visitors.LocalCache.Load();
			App.UI.RefreshTitle();
			App.Miscalenious.DoOnUIThreadAsync(App.QuickResponses.Initialize);
		}

		private void RemoveEntry(object sender, RoutedEventArgs e)
		{
			var fe = (FrameworkElement)sender;
			// The button's Tag carries the user, its account and its server. An account left with
			// no users is removed, and then a server left with no accounts.
			var tag = (TagObject)fe.Tag;
			var user = (QuickLoginUserData)tag.Object1;
			var client = (QuickLoginAccountData)tag.Object2;
			var server = (QuickLoginServerData)tag.Object3;
			client.Users.Remove(user);
			if (!client.Users.Any())
			{
				server.Accounts.Remove(client);
				if (!server.Accounts.Any())
				{
					_data.Remove(server);
				}
			}
			Save();
		}

		private void Save()
		{
			// Servers without accounts are dropped before the whole collection is serialized over
			// the file.
			foreach (var line in _data.ToList())
			{
				if (!line.Accounts.Any())
				{
					_data.Remove(line);
				}
			}
			var content = App.Serialization.Serialize(_data);
			File.WriteAllText(_filepath, content);
		}

		#endregion Methods 
	}

	[DataContract]
	public class QuickLoginServerData
	{
		#region Fields (4) 

		private static readonly Brush Production = Brushes.DodgerBlue;
		private static readonly Brush Testing = Brushes.DarkOrange;
		private static readonly Brush Other = Brushes.LightSeaGreen;

		private ObservableCollection<QuickLoginAccountData> _accounts;

		#endregion Fields 

		#region Properties (4) 

		[DataMember]
		public ObservableCollection<QuickLoginAccountData> Accounts
		{
			// An empty collection is created on first read when none is set, so callers can add to
			// it without a null check.
			get { return _accounts ?? (_accounts = new ObservableCollection<QuickLoginAccountData>()); }
			set { _accounts = value; }
		}

		[DataMember]
		public int Port { get; set; }

		public Brush ServerBrush
		{
			get
			{
				// Two specific hosts get their own brushes; every other host gets Other.
				if(Server == "test.xmpp.chatdesk.example")
				{
					return Testing;
				}

				if(Server == "xmpp.chatdesk.example")
				{
					return Production;
				}

				return Other;
			}
		}

		[DataMember]
		public string Server { get; set; }

		#endregion Properties 
	}
}
