/*
 * Results of an open dialog: open a file, open a folder, or cancel.
 */
using System.Windows;

using DesktopClient.Helpers;

namespace DesktopClient.Views.Dialogs
{
    public enum OpenFileResults
    {
        OpenFile, OpenFolder, Cancel
    }
}
