using System.ComponentModel;

namespace DesktopClient.Model
{
    /// <summary>
    /// Index into App.QuickResponses.Colors: 0-9 pastel, 10-15 darker.
    /// </summary>
    public enum myColor
    {
        /// <summary>
        /// Members are positions in the colour table, so moving or inserting one shifts the colour
        /// of every member after it.
        /// </summary>
        Cyan,
        Lime,
        Yellow,
        Pink,
        Orange,
        Magenta,
        Violet,
        Blue,
        LightBlue,
        Mint,
        Gray,
        Sky,
        Slate,
        Sand,
        Brown,
        Sage
    }

    /// <summary>
    /// A label operators put on visitors; the account's labels come with the init reply.
    /// </summary>
    public class VisitorTag : INotifyPropertyChanged
    {
        private string _label;
        private myColor _markColor;

        public string Label
        {
            get { return _label; }
            set
            {
                // Assigning the same label again raises no PropertyChanged, so bound views are not
                // refreshed for nothing.
                if (value == _label)
                    return;
                _label = value;
                InvokePropertyChanged("Label");
            }
        }

        public myColor MarkColor
        {
            get { return _markColor; }
            set
            {
                if (value == _markColor)
                    return;
                _markColor = value;
                InvokePropertyChanged("MarkColor");
            }
        }

        public override string ToString()
        {
            // A tag placed straight into a list shows its label; a null Label gives null here.
            return Label;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void InvokePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
