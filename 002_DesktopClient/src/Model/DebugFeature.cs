/*
 * Bit flags for debug features that can be combined, with None as zero.
 */
using System;

namespace DesktopClient.Model
{
	[Flags]
	public enum DebugFeature
	{
		None = 0,
		Generic = 1,
		DataGridBeginUpdate = 2,
		ChatDebugging = 4,
		Proxy = 8,
		WhiteLabel = 16,
		RemoteCommands = 32
	}
}
