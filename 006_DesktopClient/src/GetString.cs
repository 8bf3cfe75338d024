/*
 * Looks up localized strings in the static ResourceManager for the static Culture, from XAML
 * through ProvideValue and from code through Get. A key may end in a "|n" suffix that returns only
 * the nth piece of the text, cut at single-digit placeholders such as {0}. Missing entries are
 * reported to ErrorHandler and come back wrapped in exclamation marks.
 */
namespace DesktopClient
{
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.Resources;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Markup;

    public class GetString : MarkupExtension
    {
        /// <summary>
        /// Matches only single-digit placeholders, so {10} is not a split point.
        /// </summary>
        private static Regex pattern = new Regex(@"\{[0-9]\}", RegexOptions.Compiled);

        public static ResourceManager ResourceManager { get; set; }
        public static Action<string> ErrorHandler { get; set; }
        public static CultureInfo Culture { get; set; }

        public string Key { get; set; }

        public GetString()
        {
        }

        public GetString(string key)
        {
            Key = key;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return Get(Key);
        }

        public static string Get(string key)
        {
            return Get(key, new object[0]);
        }

        public static string Get(string key, params object[] args)
        {
            if (ResourceManager == null && DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                return key;
            }

            if (key == null)
            {
                return null;
            }

            if (ResourceManager == null)
            {
                return key;
            }

            if (Culture == null)
            {
                // Culture is fixed by the first lookup and stays so until it is set back to null.
                Culture = CultureInfo.CurrentCulture;
            }

            var providedCharacterIndex = 0;
            // For "Title|2", key becomes "Title" and the index becomes 2, while an index of 0
            // returns the whole string.
            if (key.Contains("|"))
            {
                var splitted = key.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                key = splitted[0];
                providedCharacterIndex = int.Parse(splitted[1]);
            }

            var result = ResourceManager.GetString(key, Culture);

            if (result == null)
            {
                ErrorHandler(key + "-" + Culture.IetfLanguageTag);
            }

            if (result != null && args != null && args.Length > 0)
            {
                result = string.Format(result, args);
            }

            if (result == null)
            {
                // Example: a missing key Title in en-US yields "!Title!en-US!".
                return "!" + key + "!" + (Culture == null ? "null culture" : Culture.IetfLanguageTag) + "!";
            }

            if (providedCharacterIndex == 0)
            {
                return result;
            }

            // For "Name {0} Age {1}" the pieces are "Name ", " Age " and "", so index 2 gives "
            // Age ", and any index above 3 gives the whole string.
            var characterList = pattern.Split(result);
            return characterList.Length < providedCharacterIndex ? result : characterList[providedCharacterIndex - 1];
        }
    }
}
