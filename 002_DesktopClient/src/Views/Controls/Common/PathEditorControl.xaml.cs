/*
 * A WPF user control that shows a labelled folder path and lets the user pick a new folder through
 * the Windows Forms folder browser. The constructor makes the control itself the data context of
 * its inner layout, so inner bindings read its Path and Label. Change writes the chosen folder
 * back to Path.
 */
using System.Windows;
using System.Windows.Controls;

namespace DesktopClient.Views.Controls.Common
{
    public partial class PathEditorControl : UserControl
    {
        public static readonly DependencyProperty PathProperty = DependencyProperty.Register("Path", typeof (string), typeof (PathEditorControl), new PropertyMetadata(null));
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof (string), typeof (PathEditorControl), new PropertyMetadata(null));

        public PathEditorControl()
        {
            InitializeComponent();
            // Setting this on LayoutRoot rather than on the control keeps the control's own
            // DataContext inherited from its parent.
            LayoutRoot.DataContext = this;
        }

        private void Change(object sender, RoutedEventArgs e)
        {
            var picker = new System.Windows.Forms.FolderBrowserDialog()
            {
                SelectedPath = Path,
                ShowNewFolderButton = true
            };

            // The dialog opens at the current Path, and cancelling leaves Path unchanged.
            if (picker.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            Path = picker.SelectedPath;
        }

        public string Path
        {
            get { return (string) GetValue(PathProperty); }
            set { SetValue(PathProperty, value); }
        }

        public string Label
        {
            get { return (string) GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }
    }
}
