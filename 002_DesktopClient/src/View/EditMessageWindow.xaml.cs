using System;
using System.Windows;
using DesktopClient.Controls;

namespace DesktopClient.View
{
    /// <summary>
    /// Edits a text (the co-browse script). Apply passes the text on and keeps the window open;
    /// Save passes it on and closes; Cancel closes without passing anything.
    /// </summary>
    public partial class EditMessageWindow : RhWindow
    {
        private readonly Action<string> _saved;
        private readonly Action<string> _applied;

        public static void Show(string text, Action<string> saved, Action<string> applied)
        {
            new EditMessageWindow(text, saved, applied).Show();
        }

        private EditMessageWindow(string text, Action<string> saved, Action<string> applied)
        {
            InitializeComponent();
            _saved = saved;
            _applied = applied;
            txtText.Text = text ?? "";
            Loaded += (s, e) => txtText.Focus();
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (_applied != null)
                _applied(txtText.Text);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_saved != null)
                _saved(txtText.Text);
            Close();
        }
    }
}
