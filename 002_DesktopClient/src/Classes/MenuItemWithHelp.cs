/*
 * Menu item whose template can show a tooltip while the item is disabled. OnApplyTemplate hooks
 * mouse events on two optional Border template parts. It sets IsDisabledMouseOver while the
 * pointer is over the overlay or over the tooltip it opens. ShowDisabledTooltip gates only
 * entering that state, not leaving it. The other dependency properties carry values for the
 * template.
 */
namespace DesktopClient.Classes
{
    using System.Windows;
    using System.Windows.Controls.Primitives;
    using System.Windows.Controls;
    using System.Windows.Input;

    public class MenuItemWithHelp : MenuItem
    {
        static MenuItemWithHelp()
        {
            // Makes WPF look for a style keyed by MenuItemWithHelp instead of applying the plain
            // MenuItem style.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(MenuItemWithHelp), new FrameworkPropertyMetadata(typeof(MenuItemWithHelp)));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Both parts are optional: the as casts give null for a missing part or one that is
            // not a Border, and no handler is attached to it.
            var disabledTooltip = this.GetTemplateChild("disabledTooltip") as Border;
            var disabledOverlay = this.GetTemplateChild("disabledOverlay") as Border;

            if (disabledOverlay != null)
            {
                // Passing true as the last argument makes these handlers run even when another
                // handler has already marked the mouse event handled.
                disabledOverlay.AddHandler(Border.MouseEnterEvent, new MouseEventHandler((s, e) =>
                    {
                        if (!ShowDisabledTooltip) { return; }
                        IsDisabledMouseOver = true;
                    }), true);
                disabledOverlay.AddHandler(Border.MouseLeaveEvent, new MouseEventHandler((s, e) =>
                    {
                        // Moving the pointer from the overlay straight onto the tooltip keeps the
                        // flag set, so the tooltip stays shown.
                        if (disabledTooltip != null && disabledTooltip.IsMouseOver) { return; }
                        IsDisabledMouseOver = false;
                    }), true);
            }

            if (disabledTooltip != null)
            {
                disabledTooltip.AddHandler(Border.MouseLeaveEvent, new MouseEventHandler((s, e) =>
                    {
                        // Leaving the tooltip always clears the flag; moving back onto the overlay
                        // sets it again through the enter handler.
                        IsDisabledMouseOver = false;
                    }), true);
            }
        }

        public static readonly DependencyProperty ShowDisabledTooltipProperty =
            DependencyProperty.Register("ShowDisabledTooltip", typeof(bool), typeof(MenuItemWithHelp), new PropertyMetadata(false));
        public bool ShowDisabledTooltip
        {
            get { return (bool)GetValue(ShowDisabledTooltipProperty); }
            set { SetValue(ShowDisabledTooltipProperty, value); }
        }

        public static readonly DependencyProperty HelpIconVisibilityProperty =
            DependencyProperty.Register("HelpIconVisibility", typeof(Visibility), typeof(MenuItemWithHelp), new PropertyMetadata(Visibility.Visible));
        public Visibility HelpIconVisibility
        {
            get { return (Visibility)GetValue(HelpIconVisibilityProperty); }
            set { SetValue(HelpIconVisibilityProperty, value); }
        }

        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register("Content", typeof(object), typeof(MenuItemWithHelp), new PropertyMetadata(null));
        public object Content
        {
            get { return GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        public static readonly DependencyProperty IsDisabledMouseOverProperty =
            DependencyProperty.Register("IsDisabledMouseOver", typeof(bool), typeof(MenuItemWithHelp), new PropertyMetadata(false));
        public bool IsDisabledMouseOver
        {
            get { return (bool)GetValue(IsDisabledMouseOverProperty); }
            set { SetValue(IsDisabledMouseOverProperty, value); }
        }

        public static readonly DependencyProperty VerticalOffsetProperty =
            DependencyProperty.Register("VerticalOffset", typeof(double), typeof(MenuItemWithHelp), new PropertyMetadata(0.0));
        public double VerticalOffset
        {
            get { return (double)GetValue(VerticalOffsetProperty); }
            set { SetValue(VerticalOffsetProperty, value); }
        }

        public static readonly DependencyProperty HorizontalOffsetProperty =
            DependencyProperty.Register("HorizontalOffset", typeof(double), typeof(MenuItemWithHelp), new PropertyMetadata(0.0));
        public double HorizontalOffset
        {
            get { return (double)GetValue(HorizontalOffsetProperty); }
            set { SetValue(HorizontalOffsetProperty, value); }
        }
    }
}
