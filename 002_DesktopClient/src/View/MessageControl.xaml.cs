/*
 * Two DataTemplateSelectors choose how chat items are drawn. DetailsTemplateSelector treats the
 * container's Tag as a resource key and falls back to a shared selectable-text template when the
 * Tag is empty. MessageTemplateSelector ignores the Tag and maps item types to the static
 * templates that ChatControl loads.
 */
using System.Windows;
using System.Windows.Controls;
using DesktopClient.Model;
using DesktopClient.Network;

namespace DesktopClient.View
{
	public class DetailsTemplateSelector : DataTemplateSelector
	{
		/// <summary>
		/// Loaded by the first constructor call and shared by all instances, including those of
		/// MessageTemplateSelector.
		/// </summary>
		internal static DataTemplate _selectableTextBlockTemplate;
		
		public DetailsTemplateSelector()
		{
			if (_selectableTextBlockTemplate != null)
			{
				return;
			}

			_selectableTextBlockTemplate = App.UI.FindResource("selectableTextBlockTemplate") as DataTemplate;
		}

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			try
			{
				// Any failure, such as a container that is not a ContentPresenter or a missing
				// resource key, yields null, and WPF then uses its default presentation.
				var tag = ((ContentPresenter)container).Tag as string;
				if (string.IsNullOrEmpty(tag))
				{
					return _selectableTextBlockTemplate;
				}

				return App.UI.FindResource(tag) as DataTemplate;
			}
			catch
			{
				return null;
			}
		}
	}

	public class MessageTemplateSelector : DetailsTemplateSelector
	{
		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			// The checks run in order, so SupervisingMessage is tested before TextMessage. If it
			// derives from TextMessage, swapping the order would draw it with the plain message
			// template.
			if (item is SupervisingMessage)
			{
				return ChatControl._supervisingMessageTemplate;
			}
			if (item is TextMessage)
			{
				return ChatControl._messageTemplate;
			}
			if (item is Typing)
			{
				return ChatControl._partialTemplate;
			}
			if (item is Information)
			{
				return ChatControl._informationTemplate;
			}
			if (item is Invitation)
			{
				return ChatControl._invitationTemplate;
			}
			if (item is VisualRedirect)
			{
				return ChatControl._redirectTemplate;
			}
			if (item is HistoryBlock)
			{
				return ChatControl._historyTemplate;
			}
			if (item is PersonalInvitation)
			{
				return ChatControl._personalInvitationTemplate;
			}
			if (item is FileTransfer)
			{
				return ChatControl._fileTransferTemplate;
			}
			if (item is NotificationContainer)
			{
				return ChatControl._notificationContainerTemplate;
			}
			if (item is SupervisorTyping)
			{
				return ChatControl._supervisorTypingTemplate;
			}
			
			return ChatControl._unknownTemplate;
		}
	}
}
