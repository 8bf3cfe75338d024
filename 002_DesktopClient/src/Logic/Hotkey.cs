using System.Runtime.Serialization;
using System.Text;
using System.Windows.Input;

namespace DesktopClient.Logic
{
    /// <summary>
    /// A key with its modifiers. A struct, so an unset value is None; two hotkeys are equal when
    /// key, modifiers and RemovedAction are. Stored in settings through the DataContract serializer.
    /// </summary>
    [DataContract]
    public struct Hotkey
    {
        public static readonly Hotkey None = new Hotkey();

        /// <summary>
        /// Takes the modifiers held on the keyboard at the moment of construction, so a key
        /// event turned into a Hotkey carries Ctrl, Alt and Shift as pressed.
        /// </summary>
        public Hotkey(Key key)
            : this()
        {
            Key = key;
            Modifiers = Keyboard.Modifiers;
        }

        public Hotkey(Key key, bool ctrl, bool alt, bool shift)
            : this()
        {
            Key = key;
            Modifiers = (ctrl ? ModifierKeys.Control : ModifierKeys.None)
                        | (alt ? ModifierKeys.Alt : ModifierKeys.None)
                        | (shift ? ModifierKeys.Shift : ModifierKeys.None);
        }

        [DataMember]
        public Key Key { get; private set; }

        [DataMember]
        public ModifierKeys Modifiers { get; private set; }

        /// <summary>
        /// Set only on the keyless entries HotkeyHelper keeps for removed bindings: the action
        /// whose binding was removed, so that each removal has an entry of its own.
        /// </summary>
        [DataMember]
        public string RemovedAction { get; private set; }

        public static Hotkey Removed(HotkeyAction action)
        {
            return new Hotkey { RemovedAction = action.ToString() };
        }

        public bool IsNone
        {
            get { return Key == Key.None; }
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Hotkey))
            {
                return false;
            }
            var other = (Hotkey)obj;
            return Key == other.Key && Modifiers == other.Modifiers && RemovedAction == other.RemovedAction;
        }

        public override int GetHashCode()
        {
            return ((int)Key * 16) ^ (int)Modifiers ^ (RemovedAction ?? string.Empty).GetHashCode();
        }

        /// <summary>
        /// Display text such as "Ctrl+Alt+W"; None shows as an empty string.
        /// </summary>
        public override string ToString()
        {
            if (IsNone)
            {
                return string.Empty;
            }

            var text = new StringBuilder();
            if ((Modifiers & ModifierKeys.Control) != 0) text.Append("Ctrl+");
            if ((Modifiers & ModifierKeys.Alt) != 0) text.Append("Alt+");
            if ((Modifiers & ModifierKeys.Shift) != 0) text.Append("Shift+");
            if ((Modifiers & ModifierKeys.Windows) != 0) text.Append("Win+");
            text.Append(Key);
            return text.ToString();
        }
    }
}
