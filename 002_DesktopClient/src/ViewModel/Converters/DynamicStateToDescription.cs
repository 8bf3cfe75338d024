/*
 * Turns an OnlineState into display text by looking up a resource key for each known state through
 * GetString.
 */
using System;
using DesktopClient.View;
using DesktopClient.Model;

namespace DesktopClient.ViewModel.Converters
{
    public class DynamicStateToDescription : View.GenericValueConverter<OnlineState, string, string>
    {
        public DynamicStateToDescription() { }

        public DynamicStateToDescription(string parameter)
            : base(parameter)
        {
        }

        protected override string Convert(OnlineState dynamicState)
        {
            switch (dynamicState)
            {
                case OnlineState.Online: return GetString.Get("txt_Online");
                case OnlineState.Dnd: return GetString.Get("txt_Dnd");
                case OnlineState.Away: return GetString.Get("txt_Away");
                case OnlineState.Connecting: return GetString.Get("txt_Connecting");
                case OnlineState.Offline: return GetString.Get("txt_Offline");
                // Any state without a case returns the literal "Unknown", which is not looked up
                // as a resource.
                default:
                    return "Unknown";
            }
        }
    }
}
