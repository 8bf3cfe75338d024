/*
 * Empty event-argument type; it carries no data beyond the event itself.
 */
using System;

namespace DesktopClient.Model
{
	public class MessageReceivedEventArgs : EventArgs
	{
		public MessageReceivedEventArgs() {}
	}
}
