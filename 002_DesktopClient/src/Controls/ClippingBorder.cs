/*
 * Clips the border's content to a rounded rectangle matching its actual size, rebuilding the clip
 * on each size change and template application.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace DesktopClient.Controls
{
    public class ClippingBorder : Border
    {
        public ClippingBorder()
        {
            this.SizeChanged += (param0, param1) => UpdateClipping();
            this.UpdateClipping();
            this.ClipToBounds = true;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            this.UpdateClipping();
        }

        private void UpdateClipping()
        {
            // Both radii come only from the bottom-left corner, so other corner values are
            // ignored.
            Clip = new RectangleGeometry() { RadiusX = this.CornerRadius.BottomLeft, RadiusY = this.CornerRadius.BottomLeft, Rect = new Rect(0, 0, ActualWidth, ActualHeight) };
        }
    }
}
