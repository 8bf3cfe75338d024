/*
 * Shows an element only when the bound list mode equals the enum member named by the parameter;
 * Enum.Parse is case-sensitive and throws for a name that is not a member.
 */
using System;
using System.Windows;
using DesktopClient.ViewModel.Visitors;

namespace DesktopClient.View
{
    public class VisitorListModeConverter : GenericValueConverter<VisitorTemplates, Visibility, string>
    {
        public VisitorListModeConverter(){ }

        public VisitorListModeConverter(string parameter)
			: base(parameter)
        { }

        protected override Visibility Convert(VisitorTemplates value)
        {
            if (value != (VisitorTemplates)Enum.Parse(typeof (VisitorTemplates), Parameter))
                return Visibility.Collapsed;

            return Visibility.Visible;
        }
    }
}
