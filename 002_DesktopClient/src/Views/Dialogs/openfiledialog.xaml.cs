/*
 * A modal choice between opening a file and opening a folder, reported through a callback. The
 * buttons store the choice in a field before closing, and Show reads that field once ShowDialog
 * returns.
 */
using System.Windows;
using DesktopClient.Controls;

namespace DesktopClient.Views.Dialogs
{
    public partial class OpenFileDialog : RhWindow
    {
        /// <summary>
        /// This stays Cancel unless one of the two buttons was clicked, so any other way of closing
        /// reports Cancel.
        /// </summary>
        private OpenFileResults _result = OpenFileResults.Cancel;

        public static void Show ( System.Action<OpenFileResults> callback )
        {
            var window = new OpenFileDialog();
            window.ShowDialog();
            // The callback always runs, even when the user cancels.
            callback( window._result );
        }

        private OpenFileDialog()
        {
            InitializeComponent();
            cmdOpenFile.Click += ( sender , args ) =>
            {
                _result = OpenFileResults.OpenFile;
                DialogResult = true;
            };
            cmdOpenFolder.Click += ( sender , args ) =>
            {
                _result = OpenFileResults.OpenFolder;
                DialogResult = true;
            };
        }
    }

    public enum OpenFileResults
    {
        Cancel ,
        OpenFile ,
        OpenFolder
    }
}
