using System.ComponentModel;
using System.Windows;

namespace DesktopClient.ViewModel
{
    /// <summary>
    /// Height of the message entry part of the chat tabs, shared by every tab: Auto at first, a
    /// pixel height once resized, zero when the chat is closed.
    /// </summary>
    public class ChatLayoutSize : INotifyPropertyChanged
    {
        private GridLength _vertical = GridLength.Auto;

        public GridLength Vertical
        {
            get { return _vertical; }
            set
            {
                if (value == _vertical)
                    return;
                _vertical = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Vertical"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
