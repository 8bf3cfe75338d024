/*
 * Gives true when the bound value's text differs from Parameter, compared exactly with case. For
 * example, a value of 5 with parameter "5" gives false.
 */
using System;

namespace DesktopClient.View
{
    public class StringCompareNotConverter : GenericValueConverter<object, bool>
    {
        public StringCompareNotConverter()
        {
        }
        public StringCompareNotConverter(string parameter) : base(parameter)
        {
        }

        protected override bool Convert(object value)
        {
            return (value.ToString() != Parameter);
        }
    }
}
