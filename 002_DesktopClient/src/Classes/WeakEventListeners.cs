/*
 * Two thin subclasses fix the generic base listener's source and event-argument types to
 * property-change and collection-change notifications, so callers name only the listening instance
 * type and pass the source.
 */
using System.Collections.Specialized;
using System.ComponentModel;

namespace DesktopClient.Classes
{
	public class PropertyChangedWeakListener<T> :
		WeakEventListener<T, INotifyPropertyChanged, PropertyChangedEventArgs>
		where T : class
	{
		public PropertyChangedWeakListener(T instance, INotifyPropertyChanged source)
			: base(instance, source) {}
	}

	public class CollectionChangedWeakListener<T> :
		WeakEventListener<T, INotifyCollectionChanged, NotifyCollectionChangedEventArgs>
		where T : class
	{
		public CollectionChangedWeakListener(T instance, INotifyCollectionChanged source)
			: base(instance, source) {}
	}
}
