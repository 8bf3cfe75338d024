/*
 * Collects a bug report from the user and mails it with log attachments. The constructor stores an
 * optional exception and enables the send button only when both text fields are filled, and
 * DescriptionChanged keeps that check current. SendReport builds an HTML message from GetMessage
 * and disables the window. A background job then attaches the active session package and a gzipped
 * connection log, and sends the mail. The completion callback re-enables the window and then
 * either shows the error or confirms and closes.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using DesktopClient.Model;
using Gibraltar.Agent;
using Path = System.IO.Path;

namespace DesktopClient.View
{
    /// <summary>
    /// Interaction logic for ReportBugWindow.xaml
    /// </summary>
    public partial class ReportBugWindow
    {
        /// <summary>
        /// Optional exception whose XML form is embedded in the report body; when it is null the
        /// Exception section is left empty.
        /// </summary>
        private readonly Exception exception;
        public ReportBugWindow(Exception exception = null)
        {
            InitializeComponent();
            this.exception = exception;
            // Called once here so the send button starts disabled while both fields are still
            // empty.
            UpdateAccess();
        }

        private void SendReport(object sender, RoutedEventArgs e)
        {
            var smtp = new SmtpClient
            {
                Host = "smtp.mastermail.ru",
                Credentials = new NetworkCredential("mailbot@support.example", "<SMTP_PASSWORD>")
            };
            var mailFrom = (App.Connection.Email);

            // If the connection has no email, the bot address is used as the sender.
            if (string.IsNullOrEmpty(mailFrom))
            {
                mailFrom = "mailbot@support.example";
            }
            var message = new MailMessage(mailFrom, "reports@support.example")
            {
                Subject = "[Version:" + App.Version + "] Bug report",
                Body = GetMessage(),
                IsBodyHtml = true
            };
            message.Headers.Add("Client-Language", App.Language.ToString());
            sendingIndicator.Visibility = Visibility.Visible;
            // Disabling the window prevents a second send while the background job runs; the
            // callback re-enables it on success and on failure.
            IsEnabled = false;
            Utils.ExecuteAsync(() =>
            {
                // Random temp base name without an extension; the packager writes the session
                // under it, and the attachment below opens the same name with .glp appended.
                var fname = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(Path.GetRandomFileName()));
                using (var packager = new Packager())
                {
                    packager.SendToFile(SessionCriteria.ActiveSession, false, fname);
                }
                // Each attachment is tried separately, so a failure is only logged and the mail
                // still goes out with whatever did attach.
                try
                {
                    message.Attachments.Add(new Attachment(File.Open(fname+".glp", FileMode.Open), "session.glp"));
                }
                catch(Exception ex)
                {
                    ExceptionManager.Error(ex, "ReportBugWindow", "Cannot load gibraltar logs");
                }
                try
                {
                    message.Attachments.Add(new Attachment(new MemoryStream(Utils.GZip(Encoding.UTF8.GetBytes(App.Connection.GetConnectionLogText()))), "connection.log.gz"));
                }
                catch (Exception ex)
                {
                    ExceptionManager.Error(ex, "ReportBugWindow", "Cannot load gibraltar logs");
                }
                // A send failure is not caught here; the callback treats an Exception result as
                // the error path.
                smtp.Send(message);
                return null;
            }, a =>
            {
                sendingIndicator.Visibility = Visibility.Collapsed;
                IsEnabled = true;
                if (a is Exception)
                {
                    System.Windows.Forms.MessageBox.Show((a as Exception).Message, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }
                ExceptionManager.ShowInformation(GetString.Get("msg_ReportSent"));
                try
                {
                    Close();
                }
                catch(Exception ex)
                {
                    ExceptionManager.LogException(ex, "ReportBugWindow", "Cannot close window");
                }
            });
        }

        private string GetMessage()
        {
            // Placeholders are used out of order: {5} is the contact email and {6} the language.
            // Summary, description and exception XML are XML-encoded first. Then every CRLF,
            // including those in the template and in the user text, becomes <br>, and tabs are
            // stripped so the template's indentation disappears.
            return string.Format(@"<h2>Bug: {0}</h2>
			<h3>Author: {1}</h3>
			<h3>Email: {5}</h3>
			<b>Type:</b> {2}
			<b>Language:</b> {6}
			<b>Description:</b>
			{3}
                           
			<b>Exception:</b>
			{4}", 
				txtSummary.Text.XmlEncode(),
                App.Connection.UserLogin ?? App.Connection.LastUsedLogin,
				"Error Report",
				txtDescription.Text.XmlEncode(),
				exception == null ? "" : exception.GetXml().ToString().XmlEncode(),
                (App.Provider.CurrentSession == null ? "Unknown" : App.Provider.CurrentSession.ContactEmail),
                App.Language)
				.Replace("\r\n", "<br>")
				.Replace("\t", "");
        }

        private void DescriptionChanged(object sender, TextChangedEventArgs e)
        {
            UpdateAccess();
        }

        private void UpdateAccess()
        {
            // Text containing only whitespace still counts as filled.
            cmdSend.IsEnabled = !string.IsNullOrEmpty(txtDescription.Text) && !string.IsNullOrEmpty(txtSummary.Text);
        }
    }
}
