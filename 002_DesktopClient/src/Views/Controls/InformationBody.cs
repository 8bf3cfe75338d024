/*
 * Displays an Information notification as a flow-document paragraph labelled with the white-label
 * title. Create accepts any item as DataContext, but ToString casts it to Information to show its
 * time of day, type name and message.
 */
using DesktopClient.Model;
using DesktopClient.Network;
using System;
using System.Windows.Documents;

namespace DesktopClient.Views.Controls
{
	public partial class InformationBody : Paragraph
	{
		private InformationBody()
		{
			InitializeComponent();

            txtCompany.Text = string.Format("{0} :", App.WhiteLabel.Title);

			if (App.Debug.DebugMode)
			{
				Highlighter.TurnOnHighlight(this);
			}
		}

		public static System.Windows.Documents.Block Create(Object item)
		{
			return new InformationBody() { DataContext = item };
		}

		public override string ToString()
		{
			var notification = (Information)DataContext;
			return String.Format("InformationBody [{0}]{1}:{2}", notification.TimeStamp.TimeOfDay, notification.GetType().Name, notification.Message);
		}
	}
}
