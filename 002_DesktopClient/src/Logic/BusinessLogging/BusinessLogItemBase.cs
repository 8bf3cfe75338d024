using System.Threading;

namespace DesktopClient.Logic.BusinessLogging
{
    /// <summary>
    /// One figure of the business log: a usage counter raised by RegisterUsage, or a value set
    /// directly (a startup time, an average time).
    /// </summary>
    public class BusinessLogItemBase
    {
        private int _value;

        public string Name { get; set; }

        public string Category { get; set; }

        public int Value
        {
            get { return _value; }
            set { _value = value; }
        }

        /// <summary>
        /// Counts one use; safe to call from any thread.
        /// </summary>
        public void RegisterUsage()
        {
            Interlocked.Increment(ref _value);
        }
    }
}
