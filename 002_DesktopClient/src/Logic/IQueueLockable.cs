/*
 * Contract for queue items that report whether they may be removed.
 */
namespace DesktopClient.Logic
{
    public interface IQueueLockable
    {
        bool CanBeRemoved { get; }
    }
}
