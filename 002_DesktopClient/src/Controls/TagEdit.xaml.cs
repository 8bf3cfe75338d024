/*
 * Modes of a tag editor: none, free text, selector or read-only.
 */
using System.Windows;
using System.Windows.Controls;

namespace DesktopClient.Controls
{
    public enum TagEditMode
    {
        None,
        Text,
        Selector,
        ReadOnly
    }
}
