/*
 * Observable collection that also relays PropertyChanged from each item it holds through
 * InnerPropertyChanged, passing the item first. Every path that adds an item subscribes to it.
 * Every path that removes or replaces one unsubscribes, so a detached item stops reporting. Null
 * items may be stored but are never subscribed.
 */
namespace DesktopClient.Model
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;

    public class NotifiableObservableCollection<T>: ObservableCollection<T> where T: class, INotifyPropertyChanged
    {
        public event Action<T, PropertyChangedEventArgs> InnerPropertyChanged;

        public NotifiableObservableCollection() 
            : base()
        {
        }

        public NotifiableObservableCollection(IEnumerable<T> items) 
            : base(items)
        {
            // The base constructor copies the items without going through InsertItem, so they are
            // subscribed here.
            foreach (var item in this)
                if (!ReferenceEquals(item, null))
                    item.PropertyChanged += InnerObjectPropertyChanged;
        }

        public NotifiableObservableCollection(List<T> items) 
            : base(items)
        {
            foreach (var item in this)
                if (!ReferenceEquals(item, null))
                    item.PropertyChanged += InnerObjectPropertyChanged;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            // An instance added twice is subscribed twice, so each of its changes is relayed twice
            // until both copies are removed.
            if (!ReferenceEquals(item, null))
                item.PropertyChanged += InnerObjectPropertyChanged;
        }

        protected override void SetItem(int index, T item)
        {
            // The outgoing item is read before base.SetItem overwrites the slot, or its handler
            // could no longer be detached.
            var oldItem = this[index];
            if (!ReferenceEquals(oldItem, null))
                oldItem.PropertyChanged -= InnerObjectPropertyChanged;
            base.SetItem(index, item);
            if (!ReferenceEquals(item, null))
                item.PropertyChanged += InnerObjectPropertyChanged;
        }

        protected override void RemoveItem(int index)
        {
            var item = this[index];
            if (!ReferenceEquals(item, null))
                item.PropertyChanged -= InnerObjectPropertyChanged;
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            // Handlers are detached before base.ClearItems empties the list, because after that
            // the items can no longer be reached.
            foreach (var item in this)
                if (!ReferenceEquals(item, null))
                    item.PropertyChanged -= InnerObjectPropertyChanged;
            base.ClearItems();
        }

        private void InnerObjectPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // If sender is not a T, the cast yields null and the event is raised with a null item.
            if (InnerPropertyChanged != null)
                InnerPropertyChanged(sender as T, e);
        }
    }
}
