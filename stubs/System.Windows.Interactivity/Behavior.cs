// Stand-in for Behavior<T> of System.Windows.Interactivity (the Blend SDK, which can't be had):
// a piece of behaviour attached to one element, which it holds as AssociatedObject.
namespace System.Windows.Interactivity
{
    public abstract class Behavior<T> where T : DependencyObject
    {
        public T AssociatedObject { get; private set; }

        protected virtual void OnAttached()
        {
        }
    }
}
