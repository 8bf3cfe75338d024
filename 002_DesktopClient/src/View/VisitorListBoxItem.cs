/*
 * A list box item type that adds nothing to ListBoxItem.
 */
using System.Windows;
using System.Windows.Controls;
using DesktopClient.Model;

namespace DesktopClient.View
{
    public class VisitorListBoxItem : ListBoxItem
    {
    }
}
