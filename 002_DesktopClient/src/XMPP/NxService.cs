/*
 * Names of ten services, from Ban and Upload to statistics, reports, email and RedConnect
 * configuration.
 */
namespace DesktopClient.XMPP
{
    public enum NxService
    {
        Ban,
        Upload,
        UpdateInfo,
        EmailToLogin,
        Stats,
        Report,
        RealtimeStatistics,
        OperatorInitialization,
        SendMessagesOnEmail,
        RedConnectConfig
    }
}
