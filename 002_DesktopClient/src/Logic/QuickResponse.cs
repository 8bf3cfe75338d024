/*
 * A quick response: a text with a collection of tags and an optional usage count. Assigning a
 * different Text or UsageCounter raises PropertyChanged. IsReference on the data contract keeps
 * object identity through serialization, so one instance referenced several times is written once
 * and restored as a single object.
 */
namespace DesktopClient.Logic
{
    #region Using Directives

    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.Serialization;

    #endregion

    [DataContract(IsReference = true)]
    public class QuickResponse : INotifyPropertyChanged
    {
        private string _text;
        private int? _usageCounter;

        public QuickResponse()
        {
            // The data contract serializer does not run this constructor, so deserialized
            // instances take Id and Tags from the stream.
            this.Id = Guid.NewGuid();
            this.Tags = new ObservableCollection<QuickResponseTag>();
        }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public ObservableCollection<QuickResponseTag> Tags { get; set; }

        [DataMember]
        public string Text
        {
            get => this._text;

            set
            {
                if (this._text == value)
                {
                    return;
                }

                this._text = value;
                this.InvokePropertyChanged("Text");
            }
        }

        [DataMember]
        public int? UsageCounter
        {
            get => this._usageCounter;

            set
            {
                // Lifted nullable comparison, so assigning null over null also counts as unchanged
                // and raises no event.
                if (this._usageCounter == value)
                {
                    return;
                }

                this._usageCounter = value;
                this.InvokePropertyChanged("UsageCounter");
            }
        }

        #region Methods

        public override int GetHashCode()
        {
            // Hash of Text followed by tag labels joined with "#", e.g. Text "Hi" with labels
            // "a","b" hashes "Hia#b"; Id is ignored and tag order matters.
            return
                (this.Text + string.Join("#", this.Tags.Select(c => c.Label))).GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("Response: {0}", this.Text);
        }

        #endregion

        #region INotify Implementation

        public event PropertyChangedEventHandler PropertyChanged;
        protected void InvokePropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

    }
}
