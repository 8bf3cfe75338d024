/*
 * ContentControl exposing brush properties for the chat header's foreground and background and the
 * chat border, plus a header font color, for its template to bind. ApplyIncomingVisualStyle and
 * ApplyOutcomingVisualStyle set the three brushes from two shared static palettes; neither touches
 * HeaderFontColor, which stays at its default of black unless set elsewhere.
 */
using System.Windows.Media;
using System.Windows;
using System.Windows.Controls;
using DesktopClient.Network;

namespace DesktopClient.Views.Controls
{
    public class ChatHeaderContainer: ContentControl
    {
        /// <summary>
        /// Defaults to null, so the brush is unset until an Apply method or a binding assigns one.
        /// </summary>
        public static readonly DependencyProperty HeaderForegroundBrushProperty = DependencyProperty.Register(
                "HeaderForegroundBrush", 
                typeof (Brush),
                typeof (ChatHeaderContainer),
                new UIPropertyMetadata(null));

        public static readonly DependencyProperty HeaderBackgroundBrushProperty = DependencyProperty.Register("HeaderBackgroundBrush", typeof(Brush), typeof(ChatHeaderContainer), new UIPropertyMetadata(null));
        
        public static readonly DependencyProperty ChatBorderBrushProperty = DependencyProperty.Register("ChatBorderBrush", typeof(Brush), typeof(ChatHeaderContainer), new UIPropertyMetadata(null));

        /// <summary>
        /// These brush objects are shared: every container gets the same instances, so changing one
        /// brush's color would change it in every header using it.
        /// </summary>
        internal static readonly Brush IncomingForeground = new SolidColorBrush(Color.FromRgb(0x43, 0xAF, 0xF3));
        internal static readonly Brush IncomingBackground = new SolidColorBrush(Color.FromRgb(0xF7, 0xFC, 0xFF));
        internal static readonly Brush OutcomingForeground = new SolidColorBrush(Color.FromRgb(0x88, 0xA2, 0x1F));
        internal static readonly Brush OutcomingBackground = new SolidColorBrush(Color.FromRgb(0xFD, 0xFF, 0xF5));
        internal static readonly Brush IncomingChatBorder = new SolidColorBrush(Color.FromRgb(0xE6, 0xF1, 0xF5));
        internal static readonly Brush OutcomingChatBorder = new SolidColorBrush(Color.FromRgb(0xF2, 0xF8, 0xD8));

        /// <summary>
        /// Unlike the other properties this is a Color, not a Brush, with default black.
        /// </summary>
        public static readonly DependencyProperty HeaderFontColorProperty = 
            DependencyProperty.Register(
                "HeaderFontColor", 
                typeof (Color), 
                typeof (ChatHeaderContainer),
                new UIPropertyMetadata(Colors.Black));


        public Brush HeaderForegroundBrush
        {
            get { return (Brush)GetValue(HeaderForegroundBrushProperty); }
            set { SetValue(HeaderForegroundBrushProperty, value); }
        }

        public Brush HeaderBackgroundBrush
        {
            get { return (Brush)GetValue(HeaderBackgroundBrushProperty); }
            set { SetValue(HeaderBackgroundBrushProperty, value); }
        }

        public Color HeaderFontColor
        {
            get { return (Color)GetValue(HeaderFontColorProperty); }
            set { SetValue(HeaderFontColorProperty, value); }
        }

        public Brush ChatBorderBrush
        {
            get { return (Brush)GetValue(ChatBorderBrushProperty); }
            set { SetValue(ChatBorderBrushProperty, value); }
        }
        
        public ChatHeaderContainer()
        { }

        /// <summary>
        /// Sets only the three brushes; the header font color is left as it is.
        /// </summary>
        public void ApplyIncomingVisualStyle()
        {
            HeaderBackgroundBrush = IncomingBackground;
            HeaderForegroundBrush = IncomingForeground;
            ChatBorderBrush = IncomingChatBorder;
        }

        /// <summary>
        /// Counterpart of the incoming style, swapping in the outgoing palette for the same three
        /// brushes.
        /// </summary>
        public void ApplyOutcomingVisualStyle()
        {
            HeaderBackgroundBrush = OutcomingBackground; 
            HeaderForegroundBrush = OutcomingForeground;
            ChatBorderBrush = OutcomingChatBorder;    
        }
    }
}
