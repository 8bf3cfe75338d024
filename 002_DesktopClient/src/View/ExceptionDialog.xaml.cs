/*
 * Shows errors to the user. Show logs the exception and opens at most one modal ExceptionDialog at
 * a time; it can be disabled globally through IgnoreErrors. ShowError and ShowInformation open
 * plain message boxes on new STA threads of their own. WrapKnownExceptions tags each exception
 * with the stack where it was reported and swaps one socket error for a localized connection
 * message. Both the logging and the dialog use this wrapper. From the dialog the user can open a
 * bug report, and the dialog closes if that report is confirmed.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using DesktopClient.Controls;
using DesktopClient.Logic;
using DesktopClient.Model;
using Coversant.SoapBox;
using S = System;

namespace DesktopClient.View
{
    /// <summary>
    /// Interaction logic for ExceptionDialog.xaml
    /// </summary>
    public partial class ExceptionDialog : RhWindow
    {
        /// <summary>
        /// When set, Show still logs but never displays anything.
        /// </summary>
        public static bool IgnoreErrors { get; set; }
        /// <summary>
        /// Guard against stacking dialogs. While it is set, further Show calls only log.
        /// </summary>
        private static bool DialogShown { get; set; }

        public string Error { get; set; }
        public string Details { get; set; }
        readonly Exception exception;

        public static void Show(Exception e, bool log = true)
        {
            if (log)
            {
                ExceptionManager.LogException(WrapKnownExceptions(e), "Unhandled.ExceptionDialog");
            }

            if (IgnoreErrors) return;
            if (DialogShown) return;
            // Any STA thread counts, not just the UI thread, since ShowDialog only needs STA. From
            // other threads the dialog is marshalled through DispatcherHelper.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                DoShowWindow(e);
            }
            else
            {
                // Set before dispatching so calls arriving while the dialog is still queued are
                // suppressed.
                DialogShown = true;
                DispatcherHelper.TryDispatch(() => { DoShowWindow(e); });
            }
        }

        static void DoShowWindow(Exception e)
        {
            DialogShown = true;
            try
            {
                new ExceptionDialog(e).ShowDialog();
            }
            catch
            {
                try
                {
                    System.Windows.Forms.MessageBox.Show(e.Message, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
                catch { }
            }
            // Cleared only after ShowDialog returns, so the next error can show again.
            DialogShown = false;
        }

        public static void ShowError(string message)
        {
            Log.Verbose(typeof(ExceptionDialog).Name, "Showing error", message);
            // A fresh STA thread lets the box appear without waiting on the UI thread. A failure
            // in the styled box falls back to the standard WPF MessageBox.
            var thread = new Thread(_message =>
                                        {
                                            try
                                            {
                                                Messages.Error((string)_message, GetString.Get("txt_Error"));
                                            }
                                            catch (Exception e)
                                            {
                                                ExceptionManager.Error(e, typeof(ExceptionDialog).Name, "Error while showing error with RhMessageBox: " + _message);
                                                MessageBox.Show((string)_message, GetString.Get("txt_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                                            }
                                        });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start(message);
        }

        public static void ShowInformation(string message)
        {
            Log.Verbose(typeof(ExceptionDialog).Name, "Showing information", message);
            var thread = new Thread(_message => Messages.Notification((string)_message, GetString.Get("txt_Information")));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start(message);
        }

        private ExceptionDialog(Exception e)
        {
            // Wrapped again because the dialog shows its own message. A ThrowPath already present
            // is kept.
            e = WrapKnownExceptions(e);
            exception = e;

            Error = e.Message;
            Details = e.GetXml().ToString();

            InitializeComponent();
        }


        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void SendReport(object sender, RoutedEventArgs e)
        {
            var dlg = new ReportBugWindow(exception);
            var ok = dlg.ShowDialog();
            // Closes only when the report window returned true; false or null leave this dialog
            // open.
            if (ok.GetValueOrDefault() && ok != null)
            {
                Close();
            }
        }

        static Exception WrapKnownExceptions(Exception src)
        {
            // Records the current stack once per exception, so later wraps keep the first
            // reporting path.
            if (!src.Data.Contains("ThrowPath"))
            {
                src.Data.Add("ThrowPath", S.Environment.StackTrace);                
            }

            // Socket error code 11004 is replaced by the localized unable-to-connect message, with
            // the original exception kept as InnerException.
            if (src is SocketException && ((src as SocketException).ErrorCode == 11004))
            {
                return new ApplicationException(GetString.Get("err_UnableToConnectToServer"), src);
            }

            return src;
        }
    }
}
