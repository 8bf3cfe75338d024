/*
 * Turns a string into a bool that says whether it passes the link check, for use as a value
 * converter.
 */
using System;
using System.Windows;
using DesktopClient.Model;
using DesktopClient.View;

namespace DesktopClient.Converters
{
    public class IsLinkConverter : GenericValueConverter<string, bool>
    {
        public IsLinkConverter()
        { }

        protected override bool Convert(string value)
        {
            // A null string gives false without calling the link check.
            if (value == null)
                return false;
            return Utils.IsLink(value);
        }
    }
}
