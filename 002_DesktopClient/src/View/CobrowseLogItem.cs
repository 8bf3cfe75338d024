/*
 * Maps a log entry's CobrowseLogType to a pair of WPF brushes, one from Brush and one from
 * Foreground, so a bound view can color each entry by its kind. Text and Type are plain settable
 * values, and both brush getters read Type again on every access.
 */
using System;
using System.Windows.Media;

namespace DesktopClient.View
{
    public class CobrowseLogItem
    {
        static readonly Brush DesktopMessage = Brushes.SeaGreen;
        static readonly Brush ScriptMessage = Brushes.SteelBlue;
        static readonly Brush ScriptError = Brushes.OrangeRed;

        static readonly Brush DesktopMessageForeground = Brushes.DarkGreen;
        static readonly Brush ScriptMessageForeground = Brushes.RoyalBlue;
        static readonly Brush ScriptErrorForeground = Brushes.Tomato;

        public string Text { get; set; }
        /// <summary>
        /// Any Type value outside the three named cases, such as an integer cast to the enum that
        /// matches none of them, falls back to the ScriptMessage brush.
        /// </summary>
        public Brush Brush {
            get {
                switch (Type) {
                    case CobrowseLogType.DesktopMessage: return DesktopMessage;
                    case CobrowseLogType.ScriptMessage: return ScriptMessage;
                    case CobrowseLogType.ScriptError: return ScriptError;
                }

                return ScriptMessage;
            }
        }

        public Brush Foreground
        {
            get
            {
                switch (Type)
                {
                    case CobrowseLogType.DesktopMessage: return DesktopMessageForeground;
                    case CobrowseLogType.ScriptMessage: return ScriptMessageForeground;
                    case CobrowseLogType.ScriptError: return ScriptErrorForeground;
                }

                return ScriptMessage;
            }
        }

        public CobrowseLogType Type { get; set; }
    }
}
