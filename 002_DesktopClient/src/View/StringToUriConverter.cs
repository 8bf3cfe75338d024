/*
 * Turns a string into an absolute Uri for bindings, and gives null for anything that is not a
 * well-formed absolute URI.
 */
using System;
using DesktopClient.Model;

namespace DesktopClient.View
{
    public class StringToUriConverter : GenericValueConverter<string, Uri, string>
    {
        public StringToUriConverter()
        {
        }
        public StringToUriConverter(string parameter) : base(parameter)
        {
        }
        protected override Uri Convert(string value)
        {
            try
            {
                return Uri.IsWellFormedUriString(value, UriKind.Absolute) ? new Uri(value, UriKind.Absolute) : null;
            }
            catch (Exception exp)
            {
                ExceptionManager.LogException(exp,"Could not parse URI: "+value);
                return null;
            }
        }
    }
}
