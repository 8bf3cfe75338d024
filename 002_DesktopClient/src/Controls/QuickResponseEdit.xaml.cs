/*
 * Two modes for a quick-response editor: editing or reading.
 */
using System.Windows;
using System.Windows.Controls;


namespace DesktopClient.Controls
{
    public enum QuickResponseEditMode
    {
        Edit,
        Read
    }
}
