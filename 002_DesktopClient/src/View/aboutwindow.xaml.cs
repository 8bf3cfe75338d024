/*
 * Shows an about dialog with the application version, build date and server address, and defines a
 * converter that adds a fixed integer to a bound value. The static Show opens the window modally.
 * Once the window closes, it reports to the callback whether DialogResult is true, which only the
 * OK button sets.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DesktopClient.Controls;

namespace DesktopClient.View
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : RhWindow
    {
        public static void Show(Action<bool> callback=null)
        {
            var form = new AboutWindow();
            form.Closed += (s, e) =>
            {
                if (callback != null)
                    callback(form.DialogResult == true);
            };
            form.ShowDialog();
        }

        public string Version { get {
            return Model.App.Version.ToString();
        }
        }
        public string VersionDate
        {
            get
            {
                // Without a version date the text is empty; otherwise it is formatted as
                // day.month.year.
                if (!Model.App.VersionDate.HasValue)
                    return "";
                return Model.App.VersionDate.Value.ToString("dd.MM.yyyy");
            }
        }

        public AboutWindow()
        {
            InitializeComponent();

            txtServer.Text = string.Format("{0}:{1}",Model.App.Connection.Server,Model.App.Connection.Port);
            if (Model.App.Settings.UseHttpsProxy)
            {
                // Proxy details are appended only when the HTTPS proxy setting is on, giving
                // host:port via proxy user@proxyhost:proxyport.
                txtServer.Text += string.Format(" via proxy {2}@{0}:{1}", Model.App.Settings.ProxyServer, Model.App.Settings.ProxyPort, Model.App.Settings.ProxyUserName);
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
        private void Esc_Close(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }

        private void HelpClicked(object sender, MouseButtonEventArgs e)
        {
            Model.App.Debug.ConnectToDeveloperCommand.Execute(null);
        }
    }

    public class IntShiftConverter : GenericValueConverter<int,int,int>
    {
        public IntShiftConverter()
        { }

        public IntShiftConverter(int parameter)
            : base(parameter)
        { }

        /// <summary>
        /// Adds the parameter to the value, so with parameter 1 an input of 0 becomes 1.
        /// </summary>
        protected override int Convert(int value)
        {
            return value+Parameter;
        }
    }

}
