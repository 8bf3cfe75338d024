using System.ComponentModel;

namespace DesktopClient.Classes
{
	/// <summary>
	/// View model bound to its view; View is set to null when the view model is disposed.
	/// </summary>
	public abstract class BaseViewModel<TView> : INotifyPropertyChanged
	{
		protected BaseViewModel(TView view)
		{
			View = view;
		}

		public TView View { get; set; }

		public event PropertyChangedEventHandler PropertyChanged;

		protected void InvokePropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
