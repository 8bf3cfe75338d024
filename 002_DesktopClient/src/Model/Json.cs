using System.Collections;
using System.Globalization;
using System.Text;

namespace DesktopClient.Model
{
    /// <summary>
    /// Reads JSON text into plain objects: an object becomes a Hashtable, an array an ArrayList, a
    /// number a double, and true, false and null their own values. Text that is not JSON gives
    /// null.
    /// </summary>
    public static class Json
    {
        public static object JsonDecode(string json)
        {
            // Null is also the result of the literal null, so callers cannot tell it apart from
            // bad input.
            if (string.IsNullOrEmpty(json))
                return null;

            var index = 0;
            bool success;
            var value = ParseValue(json, ref index, out success);
            SkipWhitespace(json, ref index);
            // Only whitespace may follow the value. For example, "1 2" gives null.
            return success && index == json.Length ? value : null;
        }

        private static object ParseValue(string json, ref int index, out bool success)
        {
            success = true;
            SkipWhitespace(json, ref index);
            if (index >= json.Length)
            {
                success = false;
                return null;
            }

            switch (json[index])
            {
                case '{':
                    return ParseObject(json, ref index, out success);
                case '[':
                    return ParseArray(json, ref index, out success);
                case '"':
                    return ParseString(json, ref index, out success);
            }

            // Literals match by prefix, so "truex" reads true and then fails on the x left over.
            foreach (var word in new[] { "true", "false", "null" })
            {
                if (string.CompareOrdinal(json, index, word, 0, word.Length) == 0)
                {
                    index += word.Length;
                    return word == "null" ? null : (object)(word == "true");
                }
            }

            var start = index;
            // Any mix of these characters is taken and TryParse decides, so "1.2.3" fails. A
            // character outside the set gives an empty text, which also fails.
            while (index < json.Length && "+-0123456789.eE".IndexOf(json[index]) >= 0)
                index++;

            double number;
            success = double.TryParse(json.Substring(start, index - start), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
            return number;
        }

        private static Hashtable ParseObject(string json, ref int index, out bool success)
        {
            var table = new Hashtable();
            index++;
            SkipWhitespace(json, ref index);
            if (index < json.Length && json[index] == '}')
            {
                index++;
                success = true;
                return table;
            }

            while (true)
            {
                SkipWhitespace(json, ref index);
                // Keys must be strings. A trailing comma, as in {"a":1,}, fails here.
                if (index >= json.Length || json[index] != '"')
                    break;

                var name = ParseString(json, ref index, out success);
                SkipWhitespace(json, ref index);
                if (!success || index >= json.Length || json[index] != ':')
                    break;

                index++;
                // A repeated key keeps the last value.
                table[name] = ParseValue(json, ref index, out success);
                SkipWhitespace(json, ref index);
                if (!success || index >= json.Length)
                    break;

                // The separator is consumed before it is checked. Anything other than } or ,
                // fails.
                if (json[index++] == '}')
                    return table;
                if (json[index - 1] != ',')
                    break;
            }

            // Every failure gives null with success false, and the whole document then fails.
            success = false;
            return null;
        }

        private static ArrayList ParseArray(string json, ref int index, out bool success)
        {
            var list = new ArrayList();
            index++;
            SkipWhitespace(json, ref index);
            if (index < json.Length && json[index] == ']')
            {
                index++;
                success = true;
                return list;
            }

            while (true)
            {
                // A trailing comma, as in [1,], reaches here with ] and fails as a number.
                list.Add(ParseValue(json, ref index, out success));
                SkipWhitespace(json, ref index);
                if (!success || index >= json.Length)
                    break;

                if (json[index++] == ']')
                    return list;
                if (json[index - 1] != ',')
                    break;
            }

            success = false;
            return null;
        }

        private static string ParseString(string json, ref int index, out bool success)
        {
            var result = new StringBuilder();
            index++;
            while (index < json.Length)
            {
                var c = json[index++];
                if (c == '"')
                {
                    success = true;
                    return result.ToString();
                }

                if (c != '\\')
                {
                    result.Append(c);
                    continue;
                }

                if (index >= json.Length)
                    break;

                c = json[index++];
                switch (c)
                {
                    case 'b': result.Append('\b'); break;
                    case 'f': result.Append('\f'); break;
                    case 'n': result.Append('\n'); break;
                    case 'r': result.Append('\r'); break;
                    case 't': result.Append('\t'); break;
                    case 'u':
                        int code;
                        if (index + 4 > json.Length || !int.TryParse(json.Substring(index, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                        {
                            success = false;
                            return null;
                        }
                        result.Append((char)code);
                        index += 4;
                        break;
                    // Other escapes give the character itself: \" \\ \/ and also unknown ones such
                    // as \q.
                    default: result.Append(c); break;
                }
            }

            // Reached on a missing closing quote or on a backslash at the end.
            success = false;
            return null;
        }

        private static void SkipWhitespace(string json, ref int index)
        {
            while (index < json.Length && char.IsWhiteSpace(json[index]))
                index++;
        }
    }
}
