// Stand-in for the configuration tree of the Gibraltar (Loupe) logging agent (it can't be had),
// handed to Log.Initializing handlers before the session starts. SessionFile.MaxFileSize bounds
// the message text the session keeps and Publisher names the package; the stand-in keeps no
// local files, has no Gibraltar service to send to (Server) and no performance monitors or
// exception catching of its own (Listener), so those values are only kept.
using System;

namespace Gibraltar.Agent
{
    public class SessionFileConfiguration
    {
        /// <summary>Days a local session file is kept.</summary>
        public int MaxLocalFileAge { get; set; } = 7;

        /// <summary>Megabytes of message text the session keeps; the oldest messages go first. 0: no limit.</summary>
        public int MaxFileSize { get; set; } = 20;
    }

    public class PublisherConfiguration
    {
        public string ApplicationName { get; set; }
        public string ProductName { get; set; }
    }

    public class ServerConfiguration
    {
        public bool Enabled { get; set; }
        public bool UseGibraltarService { get; set; }
        public string CustomerName { get; set; }
        public bool AutoSendSessions { get; set; }
        public bool PurgeSentSessions { get; set; }
    }

    public class ListenerConfiguration
    {
        public bool EnableDiskPerformance { get; set; }
        public bool EnableMemoryPerformance { get; set; }
        public bool EnableNetworkPerformance { get; set; }
        public bool EnableProcessPerformance { get; set; }
        public bool EnableSystemPerformance { get; set; }
        public bool CatchUnhandledExceptions { get; set; }
        public bool CatchApplicationExceptions { get; set; }
        public bool ReportErrorsToUser { get; set; }
    }

    public class AgentConfiguration
    {
        public SessionFileConfiguration SessionFile { get; } = new SessionFileConfiguration();
        public PublisherConfiguration Publisher { get; } = new PublisherConfiguration();
        public ServerConfiguration Server { get; } = new ServerConfiguration();
        public ListenerConfiguration Listener { get; } = new ListenerConfiguration();
    }

    public class LogInitializingEventArgs : EventArgs
    {
        public LogInitializingEventArgs(AgentConfiguration configuration)
        {
            Configuration = configuration;
        }

        public AgentConfiguration Configuration { get; private set; }
    }
}
