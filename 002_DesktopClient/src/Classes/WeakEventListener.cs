using System;

namespace DesktopClient.Classes
{
	/// <summary>
	/// Event handler that holds its listener only weakly: a long-lived source (App.Visitors,
	/// App.Settings...) subscribed through OnEvent does not keep the listener alive. Once the
	/// listener is collected, or after Detach, events reach nobody.
	/// </summary>
	public class WeakEventListener<TInstance, TSource, TArgs>
		where TInstance : class
	{
		private readonly WeakReference<TInstance> _instance;

		public WeakEventListener(TInstance instance, TSource source)
		{
			_instance = new WeakReference<TInstance>(instance);
		}

		/// <summary>
		/// Called with the listener, the sender and the event args.
		/// </summary>
		public Action<TInstance, object, TArgs> OnEventAction { get; set; }

		/// <summary>
		/// The handler to subscribe to the source's event.
		/// </summary>
		public void OnEvent(object sender, TArgs args)
		{
			TInstance instance;
			var action = OnEventAction;
			if (action != null && _instance.TryGetTarget(out instance))
				action(instance, sender, args);
		}

		public void Detach()
		{
			OnEventAction = null;
			_instance.SetTarget(null);
		}
	}
}
