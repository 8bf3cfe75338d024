using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using DesktopClient.Model;
using DesktopClient.XMPP;

namespace DesktopClient.Logic.BusinessLogging
{
    /// <summary>
    /// The business log behind App.BusinessLog: usage counters, measured values and time
    /// measurers. At login and at logout the figures gathered since the last report are posted
    /// to the statistics service.
    /// </summary>
    public class BusinessLogHelper
    {
        public readonly BusinessLogItemBase AwayStatus = Usage("AwayStatus");
        public readonly BusinessLogItemBase Chats = Usage("Chats");
        public readonly BusinessLogItemBase Cobrowse = Usage("Cobrowse");
        public readonly BusinessLogItemBase DndStatus = Usage("DndStatus");
        public readonly BusinessLogItemBase DnsFailed = Usage("DnsFailed");
        public readonly BusinessLogItemBase DoubleClick = Usage("DoubleClick");
        public readonly BusinessLogItemBase Hightlight = Usage("Hightlight");
        public readonly BusinessLogItemBase MessageDelivered = Usage("MessageDelivered");
        public readonly BusinessLogItemBase MessageFailed = Usage("MessageFailed");
        public readonly BusinessLogItemBase MessageFailedOffline = Usage("MessageFailedOffline");
        public readonly BusinessLogItemBase NewUpdaterLaunched = Usage("NewUpdaterLaunched");
        public readonly BusinessLogItemBase OperatorRedirect = Usage("OperatorRedirect");
        public readonly BusinessLogItemBase PersonalInvitation = Usage("PersonalInvitation");
        public readonly BusinessLogItemBase QuickResponses_ButtonClick = Usage("QuickResponses_ButtonClick");
        public readonly BusinessLogItemBase QuickResponses_UpKey = Usage("QuickResponses_UpKey");
        public readonly BusinessLogItemBase QuickResponses_Usage = Usage("QuickResponses_Usage");
        public readonly BusinessLogItemBase SendMessage = Usage("SendMessage");
        public readonly BusinessLogItemBase VisitorListFailed = Usage("VisitorListFailed");
        public readonly BusinessLogItemBase VisitorListSent = Usage("VisitorListSent");
        public readonly BusinessLogItemBase VisitorListSorting = Usage("VisitorListSorting");
        public readonly BusinessLogItemBase VisitorListTimeout = Usage("VisitorListTimeout");
        public readonly BusinessLogItemBase VisitorRedirect = Usage("VisitorRedirect");

        /// <summary>
        /// Milliseconds from the start of the program to the login window, set once by it.
        /// </summary>
        public readonly BusinessLogItemBase StartupTime = new BusinessLogItemBase { Name = "StartupTime", Category = "Resources" };
        public readonly BusinessLogItemBase StartupTimeAutoLaunch = new BusinessLogItemBase { Name = "StartupTimeAutoLaunch", Category = "Resources" };

        public readonly BusinessLogItem_TimeMeasurer ChatOpenTime = new BusinessLogItem_TimeMeasurer("ChatOpenTime");
        public readonly BusinessLogItem_TimeMeasurer ChatSwitchTime = new BusinessLogItem_TimeMeasurer("ChatSwitchTime");
        public readonly BusinessLogItem_TimeMeasurer VisitorListSwitchTime = new BusinessLogItem_TimeMeasurer("VisitorListSwitchTime");

        /// <summary>
        /// The "windows" source of TimeMeasuresWindow; nothing in the program adds a measurer to it.
        /// </summary>
        public readonly List<BusinessLogItem_TimeMeasurer> WindowMeasures = new List<BusinessLogItem_TimeMeasurer>();

        private readonly object _sendLock = new object();
        private List<BusinessLogItemBase> _items = new List<BusinessLogItemBase>();

        private static BusinessLogItemBase Usage(string name)
        {
            return new BusinessLogItemBase { Name = name, Category = "Usage" };
        }

        /// <summary>
        /// Collects every figure declared above, so that each one takes part in the reports.
        /// </summary>
        public void Initialize()
        {
            _items = GetType().GetFields()
                .Where(c => typeof(BusinessLogItemBase).IsAssignableFrom(c.FieldType))
                .Select(c => (BusinessLogItemBase)c.GetValue(this))
                .ToList();
        }

        /// <summary>
        /// Called on a worker thread once the connection is made.
        /// </summary>
        public void NotifyAboutLogin()
        {
            SendStatistics();
        }

        /// <summary>
        /// Called when going offline, possibly on the UI thread, so the report is sent in the
        /// background.
        /// </summary>
        public void NotifyAboutLogout()
        {
            App.Miscalenious.Async(SendStatistics, null, 0, "NotifyAboutLogout");
        }

        /// <summary>
        /// Posts the figures that are not zero in the form of the dead-lock report: a
        /// "version;login;0" line, then one "name;value" line per figure. Counters that were sent
        /// start again from zero, so no use is counted twice; measured values keep theirs.
        /// </summary>
        private void SendStatistics()
        {
            lock (_sendLock)
            {
                var items = _items.Where(c => c.Value != 0).ToList();
                if (!items.Any())
                {
                    return;
                }

                var data = new StringBuilder(string.Format("{0};{1};{2}", App.Version, App.Connection.LastUsedLogin, 0));
                foreach (var item in items)
                {
                    data.AppendFormat("\n{0};{1}", item.Name, item.Value);
                }

                try
                {
                    using (var client = App.Connection.CreateWebClient())
                    {
                        var parameters = new NameValueCollection();
                        parameters.Add("data", data.ToString());
                        client.UploadValues(new Uri(App.Connection.Nx[NxService.Stats], UriKind.Absolute), "POST", parameters);
                    }

                    foreach (var item in items.Where(c => c.Category == "Usage"))
                    {
                        item.Value = 0;
                    }
                }
                catch (WebException ex)
                {
                    Log.Warning(ex, "BusinessLogHelper", "Cannot send statistics: " + ex.Status);
                }
                catch (Exception ex)
                {
                    ExceptionManager.LogException(ex, "SendStatistics", "Cannot send statistics");
                }
            }
        }
    }
}
