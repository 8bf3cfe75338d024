/*
 * Log severity levels spaced in steps of four, from Trace 0 to Error 16.
 */
using DesktopClient.XMPP;

namespace DesktopClient.Logic
{
	public enum DynamicLogCategory
	{
		Trace = 0,
		Debug = 4,
		Info = 8,
		Warning = 12,
		Error = 16
	}
}
