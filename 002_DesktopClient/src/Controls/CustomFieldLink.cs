/*
 * Pairs a URL with the horizontal span, FromX to ToX, that it covers.
 */
using System.Windows;
using System.Windows.Controls;

namespace DesktopClient.Controls
{
    public class CustomFieldLink
    {
        public double FromX;
        public double ToX;
        public string Url;
    }
}
