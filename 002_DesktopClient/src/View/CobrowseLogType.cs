/*
 * Sources of cobrowse log entries: desktop messages, script messages and script errors.
 */
namespace DesktopClient.View
{
    public enum CobrowseLogType
    {
        DesktopMessage,
        ScriptMessage,
        ScriptError
    }
}
