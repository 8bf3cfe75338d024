/*
 * Language codes the client supports, named ru and en.
 */
namespace DesktopClient.Model
{
    public enum SupportedLanguages
    {
        ru,
        en
    }
}
