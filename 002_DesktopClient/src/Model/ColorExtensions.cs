using System;
using System.Windows.Media;

namespace DesktopClient.Model
{
    public static class ColorExtensions
    {
        /// <summary>
        /// Expects hue in degrees and saturation and value in 0..1. For example, hue 90, s 1, v 1
        /// gives sector 1, f 0.5 and colour (128, 255, 0).
        /// </summary>
        public static Color ColorFromHsv(double hue, double saturation, double value)
        {
            int hi = Convert.ToInt32(Math.Floor(hue / 60)) % 6;
            double f = hue / 60 - Math.Floor(hue / 60);

            value = value * 255;

            // Products above 255 wrap when cast to byte rather than clamping.
            var v = (byte)Convert.ToInt32(value);

            var p = (byte)Convert.ToInt32(value * (1 - saturation));
            var q = (byte)Convert.ToInt32(value * (1 - (f * saturation)));
            var t = (byte)Convert.ToInt32(value * (1 - ((1 - f) * saturation)));

            if (hi == 0)
                return Color.FromArgb(255, v, t, p);

            if (hi == 1)
                return Color.FromArgb(255, q, v, p);

            if (hi == 2)
                return Color.FromArgb(255, p, v, t);

            if (hi == 3)
                return Color.FromArgb(255, p, q, v);

            if (hi == 4)
                return Color.FromArgb(255, t, p, v);

            return Color.FromArgb(255, v, p, q);

        }
    }
}
