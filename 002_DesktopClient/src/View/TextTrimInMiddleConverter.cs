/*
 * Shortens text by cutting out its middle and inserting " ... ". Line breaks become spaces first;
 * text shorter than the limit (default 40) is returned unchanged.
 */
using System;

namespace DesktopClient.View
{
    public class TextTrimInMiddleConverter : GenericValueConverter<string, string, int?>
    {
        private const int DefaultTrimmingLength = 40;


        public TextTrimInMiddleConverter(){ }

        public TextTrimInMiddleConverter(int? parameter)
            : base(parameter)
        { }


        protected override string Convert(string value)
        {
            if (value == null)
                return null;

            value = value.Replace("\r\n", " ").Replace("\n", " ");
            int trimmingLength = Parameter ?? DefaultTrimmingLength;

            if (value.Length < trimmingLength)
                return value;

            // With the default 40: leading = 40*2/3-3 = 23, trailing = 40-23-3 = 14, giving 23
            // chars, " ... ", then 14 chars.
            int preceedingSymbolsCount = Math.Max(0, trimmingLength * 2 / 3 - 3);
            int followingSymbolCount = trimmingLength - preceedingSymbolsCount - 3;

            return string.Format("{0} ... {1}", 
                value.Substring(0, preceedingSymbolsCount).TrimEnd(), 
                value.Substring(value.Length - followingSymbolCount, followingSymbolCount).TrimStart());
        }
    }
}
