using System.ComponentModel;

namespace DesktopClient.Logic
{
    /// <summary>
    /// Base of every feature that FeatureHelper switches by licence. A new feature is disabled:
    /// until FeatureHelper.Update has applied the session's licence nothing paid is open.
    /// </summary>
    public class BaseFeature : INotifyPropertyChanged
    {
        private bool _isEnabled;

        public bool IsEnabled
        {
            get { return _isEnabled; }
        }

        public void Enable()
        {
            Switch(true);
        }

        public void Disable()
        {
            Switch(false);
        }

        /// <summary>
        /// Switching to the state the feature already has raises nothing.
        /// </summary>
        public void Switch(bool on_off)
        {
            if (_isEnabled == on_off)
            {
                return;
            }

            _isEnabled = on_off;
            OnPropertyChanged("IsEnabled");
            IsEnabledChanged();
        }

        protected virtual void IsEnabledChanged()
        {
        }

        protected void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
