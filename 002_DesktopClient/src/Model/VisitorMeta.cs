using System;
using System.ComponentModel;
using System.Linq;
using DesktopClient.Logic;

namespace DesktopClient.Model
{
    /// <summary>
    /// The operators' notes on one visitor (comment and tags), kept on the server as
    /// consultant:visitormeta in the VisitorMetaData format. Update reads them, Save writes them
    /// and tells the other online operators to read them again.
    /// </summary>
    public class VisitorMeta : INotifyPropertyChanged
    {
        private readonly string _visitorName;
        private string _comment;
        private bool _applying;
        private bool _savePending;

        protected VisitorMeta(string visitorName)
        {
            _visitorName = visitorName;
            Tags = new NotifiableObservableCollection<VisitorTag>();
            // Tags changed in the visitor details are saved once the change is done (a replaced
            // tag is a remove and an insert).
            Tags.CollectionChanged += (s, e) =>
            {
                if (_applying || _savePending)
                    return;
                _savePending = true;
                App.Miscalenious.DoOnUIThreadAsync(() => { _savePending = false; Save(); });
            };
        }

        /// <param name="visitorName">The user name of the visitor's JID.</param>
        public static VisitorMeta Create(string visitorName)
        {
            return new VisitorMeta(visitorName);
        }

        public string Comment
        {
            get { return _comment; }
            set
            {
                if (value == _comment)
                    return;
                _comment = value;
                InvokePropertyChanged("Comment");
            }
        }

        public NotifiableObservableCollection<VisitorTag> Tags { get; private set; }

        /// <summary>
        /// Reads the notes in the background and applies them on the UI thread.
        /// </summary>
        public void Update()
        {
            App.Miscalenious.Async(() =>
            {
                var text = App.Provider.GetVisitorMeta(_visitorName);
                var data = App.Serialization.Deserialize<VisitorMetaData>(text, null, true);
                if (data == null)
                    return;

                App.Miscalenious.DoOnUIThreadAsync(() => Apply(data));
            }, null, 0, "VisitorMeta.Update");
        }

        public void Save()
        {
            var data = new VisitorMetaData
            {
                Comment = Comment,
                Tags = Tags.Select(t => t.Label).ToList(),
                ModifiedOperator = App.Connection.UserLogin,
                ModifiedDate = DateTime.Now
            };
            Apply(data);

            var text = App.Serialization.Serialize(data, true);
            var visitorId = string.Format("{0}@visitor.{1}", _visitorName, App.Connection.XMPPDomain).ToLowerInvariant();
            App.Miscalenious.Async(() =>
            {
                App.Provider.SetVisitorMeta(_visitorName, text);
                UpdateVisitorMetaOperatorCommand.Create(visitorId).SendToAllOnlineOperators();
            }, null, 0, "VisitorMeta.Save");
        }

        private void Apply(VisitorMetaData data)
        {
            Comment = data.Comment;

            _applying = true;
            Tags.Clear();
            foreach (var label in data.Tags ?? Enumerable.Empty<string>())
            {
                VisitorTag tag;
                if (App.Visitors.VisitorTagsCache.TryGetValue(label, out tag))
                    Tags.Add(tag);
            }
            _applying = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void InvokePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
