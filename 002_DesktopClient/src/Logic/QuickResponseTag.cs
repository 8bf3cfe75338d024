/*
 * A tag with a label and an integer mark color, each raising PropertyChanged only when its value
 * actually changes; QuickResponse folds the labels into its hash code.
 */
namespace DesktopClient.Logic
{
    #region Using Directives

    using System.ComponentModel;
    using System.Runtime.Serialization;

    #endregion

    [DataContract(IsReference = true)]
    public class QuickResponseTag : INotifyPropertyChanged
    {
        private int _markColor;
        private string _label;

        /// <summary>
        /// Without DataMember this flag is not serialized and comes back false after
        /// deserialization.
        /// </summary>
        public bool IsTemp { get; set; }

        [DataMember]
        public int MarkColor
        {
            get => this._markColor;

            set
            {
                // Skipping equal values keeps bound views from refreshing needlessly.
                if (this._markColor == value)
                {
                    return;
                }

                this._markColor = value;
                this.InvokePropertyChanged("MarkColor");
            }
        }

        [DataMember]
        public string Label
        {
            get => this._label;

            set
            {
                if (this._label == value)
                {
                    return;
                }

                this._label = value;
                this.InvokePropertyChanged("Label");
            }
        }

        #region Methods

        public override string ToString()
        {
            return string.Format("Tag: {0}", this.Label);
        }


        #endregion

        #region INotify Implementation

        public event PropertyChangedEventHandler PropertyChanged;
        protected void InvokePropertyChanged(string propertyName)
        {
            // The null-conditional call makes raising the event a no-op while nothing is
            // subscribed.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

  
    }
}
