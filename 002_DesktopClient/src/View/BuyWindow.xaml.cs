/*
 * Shows a modal dialog describing the current session's license state. The constructor collapses
 * every panel in container and then makes at most one visible, chosen by the white-label mode, the
 * session's evaluation type, its evaluation state and any licenses it holds. Show opens the window
 * with ShowDialog and tells an optional callback whether it was closed through OK. Hyperlinks in
 * the window open through Utils.OpenLink.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Linq;

namespace DesktopClient.View
{
    using DesktopClient.Controls;
    using DesktopClient.Logic;
    using DesktopClient.Model;
    using static DesktopClient.Model.App;

    /// <summary>
    /// Логика взаимодействия для BuyWindow.xaml
    /// </summary>
    public partial class BuyWindow : RhWindow
    {
        public static void Show(Action<bool> callback = null)
        {
            var form = new BuyWindow();
            // Subscribed before ShowDialog, which blocks until the window closes, so the handler
            // is already attached when Closed fires.
            form.Closed +=
                (param0, param1) =>
                {
                    if (callback != null) 
                    {
                        // DialogResult is a nullable bool, so a window closed by Escape or the
                        // title bar (null) reports false.
                        callback(form.DialogResult == true);
                    }
                };
        form.ShowDialog();
        }

        public string Version
        {
            get { return App.Version.ToString(); }
        }

        public BuyWindow()
        {
            InitializeComponent();
            ShowLicense();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog also closes it.
            DialogResult = true;
        }

        private void Esc_Close(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Closes without setting DialogResult, so the callback in Show receives false.
                Close();
            }
        }

        #region [Table: trial, evaluation]
        private void ShowLicense()
        {
            // With no session the method returns before the collapse loop, so panels keep the
            // visibility set in XAML.
            if (App.Provider.CurrentSession == null)
                return;

            // All panels start collapsed so that at most the one chosen below becomes visible;
            // Undefined and Limited leave all hidden.
            foreach (var p in container.Children.OfType<UIElement>())
            {
                p.Visibility = Visibility.Collapsed;
            }

            // In RedConnect mode the evaluation type is ignored and the paid branch is always
            // taken.
            if (App.WhiteLabel.Mode == Modes.RedConnect)
            {
                ShowPayed();
                return;
            }


            switch (App.Provider.CurrentSession.EvaluationType)
            {
                case EvaluationType.Undefined:
                case EvaluationType.Limited:
                    break;
                case EvaluationType.Trial:
                    ShowTrial();
                    break;
                case EvaluationType.Payed:
                case EvaluationType.Pro:
                    ShowPayed();
                    break;
            }
        }

        private void ShowTrial()
        {
            if (App.Provider.CurrentSession.Licenses != null)
            {
                var allowedTypes = new []{EvaluationType.Gift, EvaluationType.Payed, EvaluationType.Pro};
                // Picks a Gift, Payed or Pro license whose start time is still in the future, so a
                // trial session that already holds such a license shows the paid panel instead of
                // a trial panel.
                var license = App.Provider.CurrentSession.Licenses.FirstOrDefault(
                    c => c.Starts > DateTime.Now && allowedTypes.Contains(c.Type));
                if(license != null)
                {
                    panelPayed.Visibility = Visibility.Visible;
                    return;
                }
            }
            
            // Zero selects the trial panel; any other value selects the expired-trial panel.
            if (App.Provider.CurrentSession.EvaluationState == 0)
            {
                panelTrial.Visibility = Visibility.Visible;
            }
            else
            {
                panelTrialExpired.Visibility = Visibility.Visible;
            }
        }

        private void ShowPayed()
        {
            if (App.Provider.CurrentSession.EvaluationState == 0)
            {
                panelPayed.Visibility = Visibility.Visible;
                var licenses = App.Provider.CurrentSession.Licenses;
                // A null list and an empty list both yield null here.
                var license = licenses != null ? licenses.FirstOrDefault() : null;
                if (license == null)
                {
                    Log.Error("BuyWindow", "Empty license list in payed version");
                    // panelPayed stays visible and only the license details panel is hidden.
                    panelLicense.Visibility = Visibility.Collapsed;
                    return;
                }
            }
            else
            {
                panelPayedExpired.Visibility = Visibility.Visible;
            }
        }
        #endregion

        #region [Mail]
        private void Navigate(object sender, RoutedEventArgs e)
        {
            // The cast assumes this handler is attached only to Hyperlink elements.
            var link = (Hyperlink)sender;
            Utils.OpenLink(link.NavigateUri.AbsoluteUri);
        }
        #endregion
    }
}
