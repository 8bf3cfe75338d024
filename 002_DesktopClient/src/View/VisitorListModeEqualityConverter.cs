/*
 * Returns true when the bound list mode equals the enum member named by the parameter, which must
 * be an exact member name.
 */
using System;
using DesktopClient.ViewModel.Visitors;

namespace DesktopClient.View
{
    public class VisitorListModeEqualityConverter : GenericValueConverter<VisitorTemplates, bool, string>
    {
        public VisitorListModeEqualityConverter()
        { }

        public VisitorListModeEqualityConverter(string parameter)
            : base(parameter)
        { }

        protected override bool Convert(VisitorTemplates value)
        {
            return value == (VisitorTemplates)Enum.Parse(typeof(VisitorTemplates), Parameter);
        }
    }
}
