/*
 * Holds a horizontal span from FromX to ToX, with enabled and action flags.
 */
namespace DesktopClient.Controls
{
    public class ActionArea
    {
        public bool IsEnabled;
        public double FromX;
        public double ToX;
        public bool IsAction;
    }
}
