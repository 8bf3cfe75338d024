/*
 * Maps each NxService value to a URL template for an HTTP service. Each time the indexer is read,
 * it chooses between a test set and a production set based on App.Connection.IsTestServer. The
 * templates carry numbered placeholders that callers fill with string.Format, and the helper
 * itself does no formatting. Access goes through the shared Instance, because the constructor is
 * protected.
 */
using DesktopClient.Model;

namespace DesktopClient.XMPP
{
    public class NxServicesHelper
    {
        /// <summary>
        /// The protected constructor keeps outside code from creating instances, while still
        /// allowing a subclass.
        /// </summary>
        protected NxServicesHelper() { }
        /// <summary>
        /// Returns a template, not a ready URL. For RealtimeStatistics, a caller passes the
        /// operator as {0} and the hour count as {1}, as in string.Format(template, op, 24). A
        /// service with no case in the active switch yields an empty string.
        /// </summary>
        public string this[NxService service]
        {
            get
            {
                string url = "";
                // The test flag is read on every access, so a change of connection changes the
                // result without rebuilding this object.
                if (App.Connection.IsTestServer)
                {
                    switch (service)
                    {
                        case NxService.Ban:
                            url = "http://test.nx.chatdesk.example/nx/ban?operator={0}&vid={1}";
                            break;

                        case NxService.Upload:
                            url = "http://test.nx.chatdesk.example/nx/upload";
                            break;
                        case NxService.UpdateInfo:
                            url = "http://test.chatdesk.example/version?channel={0}";
                            break;

                        case NxService.EmailToLogin:
                            url = "http://test.nx.chatdesk.example/nx/service/username";
                            break;

                        case NxService.Stats:
                            url = "http://test.nx.chatdesk.example/nx/stats";
                            break;

                        case NxService.Report:
                            url = "http://test.nx.chatdesk.example/nx/report";
                            break;

                        case NxService.RealtimeStatistics:
                            url = "http://test.nx.chatdesk.example/nx/rt/stats?operator={0}&hours={1}";
                            break;

                        case NxService.OperatorInitialization:
                            // Placeholder order differs between services: here {0} sits in the
                            // path and {1} is the language, while RedConnectConfig puts the
                            // language first as {0}.
                            url = "http://test.nx.chatdesk.example/nx/operator/{0}/init?lang={1}";
                            break;
                        case NxService.SendMessagesOnEmail:
                            // SendMessagesOnEmail takes three arguments in order: operator,
                            // language and the vid value.
                            url = "http://test.nx.chatdesk.example/nx/operator/{0}/email?lang={1}&vid={2}";
                            break;

                        case NxService.RedConnectConfig:
                            url = "http://test.nx.chatdesk.example/nx/rc-config?lang={0}&operator={1}";
                            break;

                    }
                }
                else
                {
                    // The production cases mirror the test ones service for service, so a service
                    // added to one switch needs a matching case in the other, or one environment
                    // will return an empty string for it.
                    switch (service)
                    {
                        case NxService.Ban:
                            url = "http://chatdesk.example/nx/ban?operator={0}&vid={1}";
                            break;
                        case NxService.Upload:
                            url = "http://chatdesk.example/nx/upload";
                            break;

                        case NxService.UpdateInfo:
                            url = "http://chatdesk.example/version?channel={0}";
                            break;
                        case NxService.EmailToLogin:
                            url = "http://chatdesk.example/nx/service/username";
                            break;

                        case NxService.Stats:
                            url = "http://chatdesk.example/nx/stats";
                            break;

                        case NxService.Report:
                            url = "http://chatdesk.example/nx/report";
                            break;

                        case NxService.RealtimeStatistics:
                            url = "http://chatdesk.example/nx/rt/stats?operator={0}&hours={1}";
                            break;

                        case NxService.OperatorInitialization:
                            url = "http://nx.chatdesk.example/nx/operator/{0}/init?lang={1}";
                            break;
                        case NxService.SendMessagesOnEmail:
                            url = "http://nx.chatdesk.example/nx/operator/{0}/email?lang={1}&vid={2}";
                            break;

                        case NxService.RedConnectConfig:
                            url = "http://nx.chatdesk.example/nx/rc-config?lang={0}&operator={1}";
                            break;

                    }
                }
                return url;
            }
        }

        /// <summary>
        /// A single shared instance is created when the type is initialized. It holds no state, so
        /// every read depends only on the service and the current test flag.
        /// </summary>
        public static readonly NxServicesHelper Instance = new NxServicesHelper();
    }
}
