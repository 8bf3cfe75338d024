using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml;

namespace DesktopClient.Logic
{
    /// <summary>
    /// Reads child element values from XML. The readers never throw and return a default on missing
    /// or bad data.
    /// </summary>
    public static class XmlExtensions
    {
        /// <summary>
        ///     Searches for the element tag of the <paramref name="element" />
        ///     and returns its value.
        /// </summary>
        public static string GetTag(this XmlElement element, string tag)
        {
            // A null element, a missing tag or any lookup failure all give an empty string, so
            // callers never see null.
            if (element == null)
            {
                return string.Empty;
            }

            try
            {
                var tagEl = element[tag];
                return tagEl != null ? tagEl.InnerText : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        ///     Searches for the element tag of the <paramref name="element" />
        ///     and returns its value as DateTime.
        /// </summary>
        public static DateTime GetDateTimeTag(this XmlElement element, string tag, DateTime? defaultValue = default(DateTime?))
        {
            // The default is resolved on each call, so an omitted default becomes the time of this
            // call.
            if (!defaultValue.HasValue)
            {
                defaultValue = DateTime.Now;
            }

            if (element == null)
            {
                return defaultValue.Value;
            }

            DateTime result;
            // The tag is parsed with the current culture, so the accepted date formats depend on
            // the machine's settings.
            if (DateTime.TryParse(element.GetTag(tag), out result))
            {
                return result;
            }

            return defaultValue.Value;
        }

        /// <summary>
        ///     Searches for the element tag of the <paramref name="element" />
        ///     and returns its value as int.
        /// </summary>
        public static int GetTagInt(this XmlElement element, string tag, int defaultValue = 0)
        {
            if (element == null)
            {
                return defaultValue;
            }

            int result;
            // A missing, empty or overflowing value such as "99999999999" falls back to the
            // default.
            if (int.TryParse(element.GetTag(tag), out result))
            {
                return result;
            }


            return defaultValue;
        }

        /// <summary>
        ///     Searches for the element tag of the <paramref name="element" />
        ///     and returns its value. The value is converted to TimeSpan from int field.
        /// </summary>
        public static TimeSpan GetTagTimeSpan(this XmlElement element, string tag, int defaultValue = 0)
        {
            // The tag is read as seconds, and defaultValue, also in seconds, is used when the
            // element is null or the tag is missing or bad.
            if (element != null)
            {
                return TimeSpan.FromSeconds(GetTagInt(element, tag, defaultValue));
            }


            return TimeSpan.FromSeconds(defaultValue);
        }

        /// <summary>
        ///     Provides a generic interface for extracting enum values from an XmlElement.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2200:RethrowToPreserveStackDetails")]
        public static object GetTagEnum<T>(this XmlElement element, string tag)
        {
            // The result is boxed as object, so callers must cast it. An unparsable value gives
            // default(T).
            Type enumType = typeof (T);
            var def = default(T);
            var elementValue = "";


            if (element == null)
            {
                return def;
            }

            try
            {
                elementValue = element.GetTag(tag);
                // Matching ignores case. A numeric string also parses, even when it names no
                // defined member.
                return Enum.Parse(enumType, elementValue, true);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Xml parsing", string.Format("Cannot parse enum {0} from '{1}'", enumType.Name, elementValue));
                return def;
            }
        }
    }
}
