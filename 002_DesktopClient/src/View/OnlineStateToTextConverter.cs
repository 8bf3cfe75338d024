/*
 * Localizes an OnlineState by the key "txt_" plus the enum name; for example, Away looks up
 * "txt_Away".
 */
using DesktopClient.Model;

namespace DesktopClient.View
{
    internal class OnlineStateToTextConverter : GenericValueConverter<OnlineState, string>
    {
        protected override string Convert(OnlineState value)
        {
            string text = "txt_" + value;
            return GetString.Get(text);
        }
    }
}
