/*
 * Displays upload progress for one file, starting at 0% and updated through SetProgress.
 */
using System;
using System.Windows.Controls;

namespace DesktopClient.Views.Controls.ChatParts
{
    public partial class FileUploadProgressControl : UserControl
    {
        private readonly string _filename;
        public static FileUploadProgressControl Create(string filename)
        {
            return new FileUploadProgressControl(filename);
        }
		
		
		protected FileUploadProgressControl(string filename){
            this.InitializeComponent();
            _filename = filename;
            txtHeader.Text = GetString.Get("txt_file_transfer_progress");
            txtProgress.Text = "0%";
		}

        /// <summary>
        /// Text and bar share a 0–100 scale: sent 512 of total 2048 shows 25% and sets the bar to
        /// 25; a zero total gives a non-finite value.
        /// </summary>
        public void SetProgress(long sent, long total)
        {
            txtProgress.Text = string.Format("{0}%", Math.Round(100d*sent/total));
            Progress.Value = 100f*sent/total;
        }
	}
}
