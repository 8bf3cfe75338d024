using System.ComponentModel;
using System.Runtime.Serialization;

namespace DesktopClient.Model
{
    /// <summary>
    /// A custom field of the site (a "key" in the visitor list) and, on a visitor, its value. The
    /// known columns are kept in Settings.CustomColumns without values; each visitor holds its own
    /// siblings of them.
    /// </summary>
    [DataContract]
    public class CustomColumn : INotifyPropertyChanged
    {
        private string _value;

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Value
        {
            get { return _value; }
            set
            {
                if (value == _value)
                    return;
                _value = value;
                InvokePropertyChanged("Value");
            }
        }

        [DataMember]
        public CustomColumnType Type { get; set; }

        [DataMember]
        public double Width { get; set; }

        /// <summary>
        /// Whether the column is shown in the visitor list.
        /// </summary>
        [DataMember]
        public bool Visible { get; set; }

        /// <summary>
        /// A copy of the column with the same value, for another holder.
        /// </summary>
        public CustomColumn CreateSibling()
        {
            return new CustomColumn { Name = Name, Value = Value, Type = Type, Width = Width, Visible = Visible };
        }

        /// <summary>
        /// Makes bindings read the value again, e.g. after the name field changed.
        /// </summary>
        public void Update()
        {
            InvokePropertyChanged("Value");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void InvokePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
