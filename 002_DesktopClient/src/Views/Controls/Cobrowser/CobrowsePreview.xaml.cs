/*
 * Shows the browser's preview view through VisualBrush, plus a right-button magnifier that paints
 * the same visual through MagnifierVisualBrush. Pressing the right button shows the magnifier at
 * the pointer. Mouse moves then track it while the mouse can be captured. Releasing the button,
 * losing capture or a change of current visitor hides it. PreviewWebChanged rebinds both brushes
 * whenever App.Browser swaps its preview view.
 */
using DesktopClient.Model;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DesktopClient.Views.Controls.Cobrowser
{
    /// <summary>
    /// Interaction logic for CobrowsePreview.xaml
    /// </summary>
    public partial class CobrowsePreview : UserControl
    {
        /// <summary>
        /// Half the magnifier's side: the magnifier is 1200 by 1200, and a corner radius of 600
        /// makes it a circle.
        /// </summary>
        private const int MagnifierSize = 600;

        public CobrowsePreview()
        {
            InitializeComponent();

            // Do not attach to content property changed, it's cosmetics anyway
            VisualBrush.AutoLayoutContent = true;

            App.Visitors.CurrentVisitorChanged += VisitorChanged;
            App.Browser.PreviewWebChanged += PreviewWebChanged;

            Picture.PreviewMouseRightButtonDown += (s, e) =>
            {
                MoveMagnifier(e.GetPosition(Picture));

                ShowMagnifier();
            };

            Picture.PreviewMouseMove += (s, e) =>
            {
                if (Magnifier.Visibility != Visibility.Visible)
                {
                    return;
                }

                // Captures on each move so that moves outside Picture still arrive; if capture
                // fails, the magnifier stays where it is.
                if (!Picture.CaptureMouse())
                {
                    return;
                }

                MoveMagnifier(e.GetPosition(Picture));
            };

            Picture.PreviewMouseRightButtonUp += (s, e) =>
            {
                HideMagnifier();
            };

            Picture.LostMouseCapture += (s, e) =>
            {
                HideMagnifier();
            };

            Magnifier.CornerRadius = new CornerRadius(MagnifierSize);

            Magnifier.Width = MagnifierSize * 2;
            Magnifier.Height = MagnifierSize * 2;

            // Binds both brushes to the current preview at construction, since the event only
            // reports later swaps.
            PreviewWebChanged();
        }

        private void PreviewWebChanged()
        {
            VisualBrush.Visual = App.Browser.PreviewWeb;
            MagnifierVisualBrush.Visual = App.Browser.PreviewWeb;
        }

        private void MoveMagnifier(Point position)
        {
            // Clamps the point to Picture's bounds, so the lens center never leaves the image.
            position.X = Math.Max(0, Math.Min(position.X, Picture.ActualWidth));
            position.Y = Math.Max(0, Math.Min(position.Y, Picture.ActualHeight));

            // In this case we have to move the picture instead
            Magnifier.Margin = new Thickness(position.X - MagnifierSize, position.Y - MagnifierSize, -2 * MagnifierSize, -2 * MagnifierSize);
            // The point at the lens center is 2*X in MagnifierPicture coordinates: X = 100 gives a
            // lens margin of -500 and a picture margin of 400, so lens center 600 lands on picture
            // point 200.
            MagnifierPicture.Margin = new Thickness(-2 * position.X + MagnifierSize, -2 * position.Y + MagnifierSize, -2 * MagnifierSize, -2 * MagnifierSize);
        }


        private void VisitorChanged(object sender, EventArgs e)
        {
            HideMagnifier();
        }

        private void HideMagnifier()
        {
            Picture.ReleaseMouseCapture();

            LayoutRoot.Cursor = Cursors.SizeAll;
            Magnifier.Visibility = Visibility.Collapsed;
        }


        private void ShowMagnifier()
        {
            LayoutRoot.Cursor = Cursors.ScrollAll;
            Magnifier.Visibility = Visibility.Visible;
        }
    }
}
