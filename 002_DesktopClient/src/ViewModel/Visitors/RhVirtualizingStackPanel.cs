/*
 * VirtualizingStackPanel subclass adding no members; it behaves as its base.
 */
using System.Windows.Controls;

namespace DesktopClient.ViewModel.Visitors
{
    public class RhVirtualizingStackPanel : VirtualizingStackPanel
    {
    }
}
