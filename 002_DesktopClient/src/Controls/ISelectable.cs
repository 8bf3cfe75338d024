/*
 * Contract for any item whose selected state can be read and set.
 */
namespace DesktopClient.Controls
{
	public interface ISelectable
	{
		bool IsSelected { get; set; }
	}
}
