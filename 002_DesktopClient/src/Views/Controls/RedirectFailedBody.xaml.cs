/*
 * Builds a document paragraph that announces a failed redirect and is bound to the given
 * notification. It fills in the white-label title followed by " :" and the localized failure text,
 * and its private constructor makes Create the only way to build one.
 */
using System.Windows.Documents;
using DesktopClient.Model;
using DesktopClient.Network;

namespace DesktopClient.Views.Controls
{
    public partial class RedirectFailedBody : Paragraph
    {
        public static RedirectFailedBody Create(VisualRedirect notification)
        {
            var intention = new RedirectFailedBody(notification);

            return intention;
        }

        private RedirectFailedBody(VisualRedirect notification)
        {
            InitializeComponent();
            DataContext = notification;

            txtCompany.Text = string.Format("{0} :", App.WhiteLabel.Title);
            txtInformation.Text = GetString.Get("txt_redirectFail");

            if (App.Debug.DebugMode) Highlighter.TurnOnHighlight(this);
        }
    }
}
