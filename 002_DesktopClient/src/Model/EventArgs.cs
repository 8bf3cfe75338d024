namespace DesktopClient.Model
{
    /// <summary>
    /// Event data that carries a single item.
    /// </summary>
    public class EventArgs<T> : System.EventArgs
    {
        public EventArgs(T item)
        {
            Item = item;
        }

        public T Item { get; private set; }
    }
}
