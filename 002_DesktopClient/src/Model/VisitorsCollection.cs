/*
 * Keeps an observable list of visitors and a parallel set of their UniqueId values, so that adding
 * a visitor whose id is already known does nothing. Add, Remove and Clear check or update the set
 * before changing the list. The constructors that take items copy them as given and then record
 * their ids.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DesktopClient.Model
{
    public class VisitorsCollection : ObservableCollection<BaseVisitor>
    {
        /// <summary>
        /// Holds the UniqueId of each visitor in the list and is what Add and Remove check against.
        /// </summary>
        private HashSet<int> _set = new HashSet<int>();

        public VisitorsCollection()
        {
        }

        public VisitorsCollection(IList<BaseVisitor> items)
            : base(items)
        {
            FillSet();
        }

        public VisitorsCollection(IEnumerable<BaseVisitor> items)
            : base(items)
        {
            FillSet();
        }

        private void FillSet()
        {
            // Null entries from the initial items stay in the list but record no id.
            foreach (var item in Items)
            {
                if (item != null)
                    _set.Add(item.UniqueId);
            }
        }

        public new void Add(BaseVisitor item)
        {
            // HashSet.Add returns false for an id that is already present, so a second visitor
            // with the same UniqueId is never added.
            if (!_set.Add(item.UniqueId))
                return;
            base.Add(item);
        }

        public new void Remove(BaseVisitor item)
        {
            // The id decides whether anything is removed; base.Remove then removes the first entry
            // equal to the given item.
            if (!_set.Remove(item.UniqueId))
                return;
            base.Remove(item);
        }

        public new void Clear()
        {
            _set.Clear();
            base.Clear();
        }
    }
}
