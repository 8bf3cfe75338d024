/*
 * Shows a DynamicLog's Items in a grid, with buttons that clear the log, copy its text to the
 * clipboard or save that text to a file picked in a save dialog. The Log property's callback
 * rebinds the grid only after InitializeComponent has run, and the constructor binds once itself.
 * Every action does nothing while Log is null.
 */
using DesktopClient.Logic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DesktopClient.Views.Controls.Common
{
    /// <summary>
    /// Interaction logic for DynamicLogControl.xaml
    /// </summary>
    public partial class DynamicLogControl : UserControl
    {
        public static readonly DependencyProperty LogProperty = DependencyProperty.Register("Log", typeof(DynamicLog), typeof(DynamicLogControl), new PropertyMetadata(LogCallback));

        public DynamicLogControl()
        {
            InitializeComponent();

            LogChanged();

            cmdClear.Click += (s, e) =>
            {
                if (Log != null)
                {
                    Log.Clear();
                }
            };

            cmdClipboard.Click += (s, e) =>
            {
                if (Log != null)
                {
                    Clipboard.SetText(Log.AsText());
                }
            };

            cmdSaveToFile.Click += (s, e) =>
            {
                SaveToFile();
            };
        }

        void SaveToFile()
        {
            if (Log == null)
            {
                return;
            }

            var saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            if (saveFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }


            // The StreamWriter overwrites any existing file at the chosen path; the using block
            // disposes the writer even if Write throws.
            using (var textWriter = new System.IO.StreamWriter(saveFileDialog.FileName))
            {
                textWriter.Write(Log.AsText());
                textWriter.Flush();
                textWriter.Close();
            }
        }

        private static void LogCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var log = (DynamicLogControl)d;

            // _contentLoaded is set by InitializeComponent; before that, the grid field is not yet
            // connected.
            if (!log._contentLoaded)
            {
                return;
            }

            log.LogChanged();
        }

        public DynamicLog Log
        {
            get { return (DynamicLog)GetValue(LogProperty); }
            set { SetValue(LogProperty, value); }
        }

        void LogChanged()
        {
            // A null Log leaves the grid's previous ItemsSource in place rather than clearing it.
            if (Log == null)
            {
                return;
            }

            grid.ItemsSource = Log.Items;
        }
    }
}
