using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using DesktopClient.Logic;

namespace DesktopClient.Model
{
    /// <summary>
    /// A colleague's quick responses, loaded from the server on demand, each with a tick for
    /// importing it.
    /// </summary>
    public class OperatorQuickResponsesContainer
    {
        public OperatorQuickResponsesContainer(Operator @operator)
        {
            Operator = @operator;
            QuickResponses = new ObservableCollection<OperatorQuickResponse>();
        }

        public Operator Operator { get; private set; }

        public ObservableCollection<OperatorQuickResponse> QuickResponses { get; private set; }

        public bool Loaded { get; private set; }

        /// <summary>
        /// Fills QuickResponses; the callback runs on the UI thread once the reply is in. A failed
        /// load leaves Loaded false, so selecting the colleague again retries.
        /// </summary>
        public void Load(Action callback)
        {
            App.QuickResponses.LoadOperatorQuickResponses(Operator.Login, (ok, responses) =>
            {
                QuickResponses.Clear();
                foreach (var response in responses ?? Enumerable.Empty<QuickResponse>())
                    QuickResponses.Add(new OperatorQuickResponse { Response = response });
                Loaded = ok;
                if (callback != null)
                    callback();
            });
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Operator.Name) ? Operator.Login : Operator.Name;
        }
    }

    public class OperatorQuickResponse : INotifyPropertyChanged
    {
        private bool _selected;

        public QuickResponse Response { get; set; }

        public bool Selected
        {
            get { return _selected; }
            set
            {
                if (value == _selected)
                    return;
                _selected = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Selected"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
