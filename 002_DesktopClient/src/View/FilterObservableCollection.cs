/*
 * Keeps a filtered, sorted live view of an ObservableCollection. Source Add, Remove and Reset
 * events, plus each item's PropertyChanged, all go through UpdateItem. UpdateItem applies Filter
 * and then removes, inserts or moves the item in Items, ordered by CompareTo. Two dictionaries
 * keyed by GetHashCode record whether each item is shown and its last sort code. Notifications go
 * out through Miscalenious.DoOnUIThread, and a new Filter value only takes effect for an item when
 * it is next added or raises PropertyChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using static DesktopClient.Model.App;

namespace DesktopClient.View
{
  public class FilterObservableCollection<T> : Collection<T>, INotifyCollectionChanged where T : class, IFiltered<T>
  {
    /// <summary>
    /// Last sort code recorded per item hash; UpdateItem compares it with the current GetSortCode
    /// to decide whether a shown item must be repositioned.
    /// </summary>
    private readonly Dictionary<int, int> _sortTokens = new Dictionary<int, int>();
    /// <summary>
    /// True only while the item with this hash is present in Items; hidden items stay tracked with
    /// false.
    /// </summary>
    private readonly Dictionary<int, bool> _isShown = new Dictionary<int, bool>();

    private ObservableCollection<T> _source = null;
    /// <summary>
    /// Null shows every item.
    /// </summary>
    public Func<T, bool> Filter = null;

    public FilterObservableCollection(ObservableCollection<T> sourceCollection)
    {
      _source = sourceCollection;
      _source.CollectionChanged += SourceCollectionChanged;

      AddItems(_source, false);
    }

    private void SourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      switch(e.Action)
      {
        case NotifyCollectionChangedAction.Add:

          this.AddItems(e.NewItems.OfType<T>(), false);
          break;

        case NotifyCollectionChangedAction.Remove:

          // Listeners get a Reset rather than an indexed Remove.
          this.RemoveItems(e.OldItems.OfType<T>(), true);
          break;

        case NotifyCollectionChangedAction.Reset:

          // Reset arrives after the source is already emptied or replaced, so the shown items are
          // removed from this list; hidden items no longer in the source keep their shown flags and
          // subscriptions here.
          this.RemoveItems(this.Items.ToList(), false);
          // Re-reads the whole source, so items added by the replacement are tracked and filtered
          // again.
          this.AddItems(_source, false);

          if(CollectionChanged != null)
          {
            _collectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
          }

          break;
      }
    }

    private void AddItems(IEnumerable<T> items, bool invokeCollectionChangedEvent)
    {
      foreach(T item in items)
      {
        this.AddItem(item);
      }

      if(invokeCollectionChangedEvent && CollectionChanged != null)
      {
        _collectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items));
      }
    }

    private void AddItem(T item)
    {
      int hash = item.GetHashCode();

      _sortTokens[hash] = item.GetSortCode();
      // The key must exist before UpdateItem runs, because UpdateItem reads _isShown[hash] with
      // the indexer, which throws on a missing key.
      _isShown[hash]    = false;

      item.PropertyChanged += this.UpdateItem;

      // Runs the filter once now and inserts the item at its sorted position if it passes.
      this.UpdateItem(item, null);
    }

    private void UpdateItem(object o, PropertyChangedEventArgs e)
    {
      T item = (o) as T;
      int hash = item.GetHashCode();
      int sortCode = item.GetSortCode();

      bool isShown = _isShown[hash];
      bool shouldBeShown = this.Filter == null || this.Filter(item);

      if(shouldBeShown == false)
      {
        if(isShown == true)
        {
          _isShown[hash] = false;

          int index = this.Items.IndexOf(item);

          this.Items.Remove(item);

          if(CollectionChanged != null)
          {
            _collectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, new List<T>(){item}, index));
          }
        }
      }
      else
      {
        // For example, a shown item whose sort code goes from 3 to 5 is moved, while a shown item
        // with an unchanged code stays put even if other properties changed.
        bool addOrMove = !isShown || _sortTokens[hash] != sortCode;
        _sortTokens[hash] = sortCode;

        if(addOrMove == true)
        {
          NotifyCollectionChangedAction action = NotifyCollectionChangedAction.Add;

          // For an item that was hidden, IndexOf returns -1, so the action stays Add.
          int prevIndex = this.Items.IndexOf(item);

          if(prevIndex >= 0)
          {
            this.Items.RemoveAt(prevIndex);
            action = NotifyCollectionChangedAction.Move;
          }

          // The position is computed after the old entry is removed, so the search never compares
          // the item with itself.
          int newIndex = this.GetNewPositionOf(item);

          if(isShown == false)
          {
            _isShown[hash] = true;
          }

          this.Items.Insert(newIndex, item);

          if(CollectionChanged != null)
          {
            switch(action)
            {
              case NotifyCollectionChangedAction.Add:

                _collectionChanged(this, new NotifyCollectionChangedEventArgs(action, new List<T>(){item}));
                break;

              default:

                _collectionChanged(this, new NotifyCollectionChangedEventArgs(action, new List<T>(){item}, newIndex, prevIndex));
                break;
            }
          }
        }
      }
    }

    /// <summary>
    /// Binary search over Items, which must already be in CompareTo order; it returns the insertion
    /// index. With values [1,3,5] and item 4: 4&gt;1; middle 1 (3) sets lower=1; middle 2 (5) sets
    /// upper=2; the loop stops and returns 2. An equal element yields that element's index, and an
    /// empty list yields 0.
    /// </summary>
    private int GetNewPositionOf(T item)
    {
      int lower = 0;
      int upper = this.Items.Count;

      if (upper > lower)
      {
        if (item.CompareTo(this.Items[lower]) <= 0)
        {
          return lower;
        }

        do
        {
          int middle = (upper + lower) >> 1;

          T mitem = this.Items[middle];
          int diff = item.CompareTo(mitem);

          if (diff == 0)
          {
            return middle;
          }

          if (diff > 0)
          {
            lower = middle;
          }
          else
          {
            upper = middle;
          }
        }
        while ((upper - lower) > 1);
      }

      return upper;
    }

    /// <summary>
    /// Drops tracking and the PropertyChanged subscription for each item; Items.Remove does nothing
    /// for an item that was hidden.
    /// </summary>
    private void RemoveItems(IEnumerable<T> items, bool invokeCollectionChangedEvent)
    {
      foreach(T item in items)
      {
        int hash = item.GetHashCode();

        _isShown.Remove(hash);
        _sortTokens.Remove(hash);

        item.PropertyChanged -= this.UpdateItem;

        this.Items.Remove(item);
      }

      if(invokeCollectionChangedEvent && CollectionChanged != null)
      {
        _collectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
      }
    }

    #region INotifyCollectionChanged Members

    public event NotifyCollectionChangedEventHandler CollectionChanged;

    private void _collectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      // Callers check CollectionChanged for null before calling this, since the handler is invoked
      // directly inside the delegate.
      Miscalenious.DoOnUIThread(() => { this.CollectionChanged(sender, e); });
    }

    #endregion
  }
}
