using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DesktopClient.Classes
{
	/// <summary>
	/// One bindable value (bind to "Value"). Setting a different value keeps the previous one in
	/// OldValue, raises PropertyChanged and then runs the change action given to Create.
	/// </summary>
	public class AutoVm<T> : INotifyPropertyChanged
	{
		private T _value;
		private Action _onChanged;

		public static AutoVm<T> Create(T value, Action onChanged = null)
		{
			return new AutoVm<T> { _value = value, _onChanged = onChanged };
		}

		public T Value
		{
			get { return _value; }
			set
			{
				if (EqualityComparer<T>.Default.Equals(_value, value))
					return;
				OldValue = _value;
				_value = value;
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs("Value"));
				if (_onChanged != null)
					_onChanged();
			}
		}

		public T OldValue { get; private set; }

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
