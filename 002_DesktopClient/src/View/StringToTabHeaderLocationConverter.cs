/*
 * Puts tab headers on the left only for the exact string "Left". Any other text, including "left"
 * in lower case, null or a non-string value, puts them on top.
 */
using System;
using System.Windows.Controls;

namespace DesktopClient.View
{
    public class StringToTabHeaderLocationConverter : GenericValueConverter<string, Dock, string>
    {
        public StringToTabHeaderLocationConverter()
        {
        }
        public StringToTabHeaderLocationConverter(string parameter) : base(parameter)
        {
        }


        protected override Dock Convert(string value)
        {
            return (value == "Left") ? Dock.Left : Dock.Top;
        }
    }
}
