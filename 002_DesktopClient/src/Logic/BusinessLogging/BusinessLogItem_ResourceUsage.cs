/*
 * Base class for resource log items, holding one current-process handle that every instance
 * shares.
 */
using System.Diagnostics;

namespace DesktopClient.Logic.BusinessLogging
{
    public class BusinessLogItem_ResourceUsage : BusinessLogItemBase
    {
        protected static readonly Process _process = Process.GetCurrentProcess();
    }
}
