/*
 * Three performance levels, Low, Medium and High, numbered 0 to 2.
 */
namespace DesktopClient.Logic
{
    public enum PerformanceLevel
    {
        Low,
        Medium,
        High
    }
}
