// Stand-in for Behavior<T> of System.Windows.Interactivity (the Blend SDK, which can't be had):
// a piece of behaviour attached to one element. Attach hands it the element and calls OnAttached.
namespace System.Windows.Interactivity
{
    public abstract class Behavior<T> where T : DependencyObject
    {
        public T AssociatedObject { get; private set; }

        public void Attach(T associatedObject)
        {
            AssociatedObject = associatedObject;
            OnAttached();
        }

        protected virtual void OnAttached()
        {
        }
    }
}
