using System;
using System.Windows;
using DesktopClient.Controls;
using DesktopClient.Model;
using DesktopClient.View;

namespace DesktopClient.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for QuickResponseWindow.xaml
    /// </summary>
    public partial class QuickResponseWindow : RhWindow
    {
        private static QuickResponseWindow _instance;
        /// <summary>
        /// Only one instance is allowed. A second call just activates the open window, and that
        /// call's callback is never invoked.
        /// </summary>
        public static void Show(Action<bool> callback=null)
        {
            if(_instance!=null)
            {
                _instance.Activate();
                _instance.BringIntoView();
                return;
            }
            var form = new QuickResponseWindow();

            // On close, temporary tags are removed before the commit and the list is reloaded
            // after it. This happens whatever DialogResult is.
            form.Closed += (s, e) =>
                               {
                                   _instance = null;
                                   App.QuickResponses.DeleteTempTags();
                                   App.QuickResponses.Commit();
                                   App.QuickResponses.Update();

                                   if (callback != null)
                                       callback(form.DialogResult == true);
                               };
            _instance = form;
            // Edits made in the dialog are grouped into one transaction, which the Closed handler
            // commits.
            App.QuickResponses.BeginTransaction();

            form.ShowDialog();
        }

        private QuickResponseWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The new response carries the placeholder label, so its editor opens for editing and an
        /// untouched one is dropped on commit.
        /// </summary>
        private void NewResponse(object sender, RoutedEventArgs e)
        {
            App.QuickResponses.CreateQuickResponse(GetString.Get("txt_quick_response_new_label"));
        }

        private void NewTag(object sender, RoutedEventArgs e)
        {
            App.QuickResponses.CreateTag(GetString.Get("txt_quick_response_new_tag_label"), false);
        }

        /// <summary>
        /// The import page's Back and Import return to the list of responses.
        /// </summary>
        private void ImportClosed()
        {
            tabs.SelectedIndex = 0;
        }

    }
}
