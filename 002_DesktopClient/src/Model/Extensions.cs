using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Xml.Linq;

namespace DesktopClient.Model
{
    public static class Extensions
    {
        /// <summary>
        /// The exception as XML: type, message, source, stack trace, data, and the inner exception
        /// nested in the same form.
        /// </summary>
        public static XElement GetXml(this Exception exception)
        {
            var xml = new XElement("Exception",
                                   new XAttribute("Type", exception.GetType().FullName),
                                   new XElement("Message", exception.Message),
                                   new XElement("Source", exception.Source),
                                   new XElement("StackTrace", exception.StackTrace));
            if (exception.Data.Count > 0)
                xml.Add(new XElement("Data", exception.Data.Cast<DictionaryEntry>()
                                                 .Select(c => new XElement("Item", new XAttribute("Key", c.Key), c.Value))));
            if (exception.InnerException != null)
                xml.Add(new XElement("InnerException", exception.InnerException.GetXml()));
            return xml;
        }

        /// <summary>
        /// A short text for a failed web request: the HTTP status when the server answered,
        /// otherwise the request status; the message for any other exception.
        /// </summary>
        public static string WebExceptionDescription(this Exception exception)
        {
            var webException = exception as WebException;
            if (webException == null)
                return exception.Message;
            var response = webException.Response as HttpWebResponse;
            if (response != null)
                return string.Format("{0} {1}", (int)response.StatusCode, response.StatusDescription);
            return string.Format("{0}: {1}", webException.Status, webException.Message);
        }

        /// <summary>
        /// The text of the member's EnumDescription attribute, or the member name when it has none.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = field == null ? null : (EnumDescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(EnumDescriptionAttribute));
            return attribute == null ? value.ToString() : attribute.Description;
        }

        public static int ToInteger(this string text, int defaultValue = 0)
        {
            int result;
            return int.TryParse(text, out result) ? result : defaultValue;
        }

        public static bool Contains(this string text, string value, StringComparison comparison)
        {
            return text.IndexOf(value, comparison) >= 0;
        }

        public static string XmlEncode(this string text)
        {
            return SecurityElement.Escape(text);
        }

        /// <summary>
        /// Runs the action on every item at once.
        /// </summary>
        public static void Map<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }

        public static T GetRandom<T>(this IList<T> list)
        {
            return list[Utils.Random.Next(list.Count)];
        }
    }
}
