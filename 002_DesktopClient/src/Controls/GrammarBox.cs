using System;
using System.Windows.Controls;
using System.Windows.Media;
using DesktopClient.Classes;
using DesktopClient.Model;
using DesktopClient.Properties;

namespace DesktopClient.Controls
{
    /// <summary>
    /// Text box for typing chat messages. Spelling is checked (WPF's own spell checker) while
    /// Settings.CheckSpell is on and the licence enables the Spellcheck feature; both are followed
    /// as they change. TextBrush and LinkBrush are the colours of plain text and links.
    /// </summary>
    public class GrammarBox : TextBox
    {
        public static readonly Brush TextBrush = Brushes.Black;
        public static readonly Brush LinkBrush = Brushes.RoyalBlue;

        public GrammarBox()
        {
            if (App.IsDesignMode)
                return;

            var settingsListener = new WeakEventListener<GrammarBox, Settings, EventArgs>(this, App.Settings);
            settingsListener.OnEventAction = (i, s, e) => i.UpdateSpellCheck();
            App.Settings.Saving += settingsListener.OnEvent;

            var featureListener = new PropertyChangedWeakListener<GrammarBox>(this, App.Features.Spellcheck);
            featureListener.OnEventAction = (i, s, e) => i.UpdateSpellCheck();
            App.Features.Spellcheck.PropertyChanged += featureListener.OnEvent;

            UpdateSpellCheck();
        }

        private void UpdateSpellCheck()
        {
            // Saving and feature changes may come from other threads.
            Dispatcher.BeginInvoke((Action)(() =>
                SpellCheck.IsEnabled = App.Settings.CheckSpell && App.Features.Spellcheck.IsEnabled));
        }
    }
}
