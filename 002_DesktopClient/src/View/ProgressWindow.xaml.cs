using DesktopClient.Controls;

namespace DesktopClient.View
{
    /// <summary>
    /// Shows the progress of a download, in percent.
    /// </summary>
    public partial class ProgressWindow : RhWindow
    {
        public ProgressWindow()
        {
            InitializeComponent();
        }

        public int Progress
        {
            get { return (int)progressBar.Value; }
            set
            {
                progressBar.Value = value;
                txtProgress.Text = value + "%";
            }
        }
    }
}
