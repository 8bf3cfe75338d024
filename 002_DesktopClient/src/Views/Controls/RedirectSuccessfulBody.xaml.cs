/*
 * Displays a redirect notice from the txt_redirectMessage template, with the source and target
 * operators as arguments 0 and 1. Instances are created only through Create.
 */
using DesktopClient.Network;

namespace DesktopClient.Views.Controls
{
	public partial class RedirectSuccessfulBody
	{
		private RedirectSuccessfulBody(VisualRedirect notification)
		{
			InitializeComponent();
			DataContext = notification;

			txtNotification.Text = string.Format(GetString.Get("txt_redirectMessage"), notification.FromOperator,notification.ToOperator);
		}

		public static RedirectSuccessfulBody Create(VisualRedirect notification)
		{
			return new RedirectSuccessfulBody(notification);
		}
	}
}
