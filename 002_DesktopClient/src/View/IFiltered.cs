/*
 * Observable items that compare to T, expose a sort code and raise SortChanged.
 */
using System;
using System.ComponentModel;


namespace DesktopClient.View {
    public interface IFiltered<T> : INotifyPropertyChanged, IComparable<T>
    {           	
        int GetSortCode();
        event EventHandler SortChanged;        
    }
}
