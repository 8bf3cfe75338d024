using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace DesktopClient.Model
{
    /// <summary>
    /// ObservableCollection whose change notices can be held back while it is changed in bulk:
    /// Freeze stops them, Unfreeze raises one notice for everything done in between.
    /// </summary>
    public class ObservableCollectionExtended<T> : ObservableCollection<T>
    {
        private bool _frozen;

        public void Freeze()
        {
            _frozen = true;
        }

        public void Unfreeze(NotifyCollectionChangedAction action)
        {
            _frozen = false;
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(action));
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (_frozen)
                return;
            base.OnCollectionChanged(e);
        }
    }
}
