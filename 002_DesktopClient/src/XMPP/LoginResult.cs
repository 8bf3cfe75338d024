/*
 * Outcomes of a login attempt: success or one of four failure kinds.
 */
namespace DesktopClient.XMPP
{
    public enum LoginResult
    {
        Success,
        InvalidLoginOrPassword,
        ConnectionError,
        LicenseError,
        ProxyAuthorizationError
    }
}
