/*
 * Two small contracts: one for notifications with a settable display name, one for items with
 * settable message text.
 */
using System.Data.SQLite;
using DesktopClient.Logic;
using DesktopClient.Model;
using DesktopClient.XMPP;

namespace DesktopClient.Network
{
	public interface IDisplayableNotification
	{
		string DisplayName { get; set; }
	}

	public interface IUserMessage
	{
		string Message { get; set; }
	}
}
