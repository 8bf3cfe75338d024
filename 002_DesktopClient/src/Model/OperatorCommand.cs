    /*
     * Base class for commands that operators send each other as text. Encode calls BeforeSend,
     * then writes a "<<<command|TypeName>>>" marker followed by the serialized body. Decode parses
     * the marker, resolves the type name in this namespace and deserializes the rest into that
     * type. Subclasses override BeforeSend and Execute.
     */
    using System;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text.RegularExpressions;
    using DesktopClient.Model;

    namespace DesktopClient.Model
    {
        [DataContract]
        public class OperatorCommand
        {
            public static readonly OperatorCommand None = new OperatorCommand();
            /// <summary>
            /// Group 1 is the whole marker and group 2 is the type name. The body is taken by
            /// substring rather than by ".*", so a body that contains newlines is kept whole.
            /// </summary>
            const string MarkerRegex = "^(<<<command\\|([^>]*?)>>>).*";

            public static bool IsCommand(string text)
            {
                if (string.IsNullOrEmpty(text))
                    return false;

                Match match = Regex.Match(text, MarkerRegex, RegexOptions.CultureInvariant);
                return match.Success;
            }

            static Tuple<System.Type, string> GetCommandType(string command)
            {
                Match match = Regex.Match(command, MarkerRegex, RegexOptions.CultureInvariant);
                if (!match.Success)
                    return null;

                string type = match.Groups[2].Value;
                command = command.Substring(match.Groups[1].Length);
                // Only names that end in "OperatorCommand" and contain no dot are accepted. For
                // example, "BanVisitorOperatorCommand" resolves to
                // DesktopClient.Model.BanVisitorOperatorCommand.
                if (!type.EndsWith(typeof(OperatorCommand).Name) || type.Contains("."))
                    return null;

                return new Tuple<System.Type, string>(System.Type.GetType(typeof(OperatorCommand).Namespace + "." + type), command);
            }

            public static OperatorCommand Decode(string text)
            {
                Tuple<System.Type, string> tuple = GetCommandType(text);
                if (tuple == null) return null;

                System.Type commandType = tuple.Item1;
                text = tuple.Item2;

                OperatorCommand command = (OperatorCommand) App.Serialization.Deserialize(commandType, text, true);
                // Returns null when the text has no marker, and None when the body deserializes to
                // null.
                return command ?? None;
            }

            public void SendToAllOnlineOperators(bool excludeJabberClients = true)
            {
                App.Operators.SendCommandToOnlineOperators(this, excludeJabberClients);
            }

            public static OperatorCommand Decode<T>(string text) where T : OperatorCommand
            {
                T command = App.Serialization.Deserialize<T>(text, null, true);
                // Unlike Decode(text), this overload expects the body alone, without a marker.
                if (command == null) return None;
                return command;
            }

            public string Encode()
            {
                BeforeSend();

                string name = this.GetType().Name;

                string xmlBodyText = App.Serialization.Serialize(GetType(), this, true);
                // For example, a ban command becomes "<<<command|BanVisitorOperatorCommand>>>"
                // followed by its serialized body, which Decode reverses.
                return string.Format("<<<command|{0}>>>{1}", name, xmlBodyText);
            }

            public virtual void BeforeSend()
            {
            }

            public virtual void Execute()
            {
            }
        }
    }
