/*
 * Classifies a text span as plain, an error or a hyperlink.
 */
namespace DesktopClient.Controls
{
	public enum GrammerCategory
	{
		None = 0,
		Error = 1,
		Hyperlink = 2
	}
}
