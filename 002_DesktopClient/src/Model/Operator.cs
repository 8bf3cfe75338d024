/*
 * Represents one chat operator for WPF binding. Each checking setter stores a changed value and
 * raises PropertyChanged, and Status also raises Image so the status icon refreshes. Image prefers
 * a bitmap loaded once from ImagePath and otherwise falls back to one of four shared status
 * images, which every constructor call queues for loading on the UI thread. Outgoing notifications
 * are stamped with sender, recipient and time, wrapped in an operator command and handed to
 * App.Operators. Incoming ones are appended to Notifications and open this operator's dialog
 * window, which is created on first use and then reused.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Threading;
using Window = System.Windows.Window;

namespace DesktopClient.Model
{
    /// <summary>
    /// Chat operator model
    /// </summary>
    public class Operator : INotifyPropertyChanged
    {
        /// <summary>
        /// Default image for online status
        /// </summary>
        public static ImageSource DefaultImageOnline;

        /// <summary>
        /// Default image for away status
        /// </summary>
        public static ImageSource DefaultImageAway;

        /// <summary>
        /// Default image for 2nd line status
        /// </summary>
        public static ImageSource DefaultImageSupervisor;

        /// <summary>
        /// Default image for offline status
        /// </summary>
        public static ImageSource DefaultImageOffline;

        private string _login;
        private string _name;
        private string _description;

        public string ImagePath { get; set; }

        /// <summary>
        /// Caches the bitmap built from ImagePath. Once set, it is returned for every status, so
        /// the status fallback applies only while it stays null.
        /// </summary>
        private ImageSource _image;
        /// <summary>
        /// Starts as Away, so a new operator with no ImagePath shows the away image until Status is
        /// set.
        /// </summary>
        private OnlineState _status = OnlineState.Away;
        private bool _onDesktop;
        /// <summary>
        /// Dialog window for this operator. ShowWindow creates it lazily, and HideWindow keeps it,
        /// so the same window comes back on the next show.
        /// </summary>
        private Window _window;

        public Operator()
        {
            // Every constructor call rebuilds the four shared images, including the call that
            // creates DefaultOperator. The work is queued on the UI thread, so until it first runs
            // the static fields are null and Image can return null.
            App.Miscalenious.DoOnUIThreadAsync(() =>
            {
                DefaultImageOnline = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Media/Images/Statuses/online32.png", UriKind.RelativeOrAbsolute));
                DefaultImageAway = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Media/Images/Statuses/away32.png", UriKind.RelativeOrAbsolute));
                DefaultImageSupervisor = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Media/Images/Statuses/2ndline32.png", UriKind.RelativeOrAbsolute));
                DefaultImageOffline = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Media/Images/Statuses/offline32.png", UriKind.RelativeOrAbsolute));
            });

            // Notifications gets a fresh collection here, but CopyFrom can later replace it with
            // another operator's instance.
            Notifications = new System.Collections.ObjectModel.ObservableCollection<OperatorBaseNotification>();
        }

        /// <summary>
        /// Operator's system login
        /// </summary>
        public string Login
        {
            get { return _login; }
            set
            {
                if (_login == value)
                    return;
                _login = value;
                OnPropertyChanged("Login");
            }
        }

        /// <summary>
        /// Operator's name
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name == value)
                    return;
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// Full name of operator
        /// </summary>
        public string FullName
        {
            // Example: Name "Support" and Login "sup1" give "Support (sup1)"; a null part formats
            // as empty text.
            get { return string.Format("{0} ({1})", Name, Login); }
        }

        /// <summary>
        /// Operator's status
        /// </summary>
        public OnlineState Status
        {
            get { return _status; }
            set
            {
                if (_status == value)
                    return;
                _status = value;
                OnPropertyChanged("Status");
                // Image has no setter and depends on _status, so bound views are told to re-read
                // it whenever the status changes.
                OnPropertyChanged("Image");
            }
        }

        /// <summary>
        /// Operator's description
        /// </summary>
        public string Description
        {
            get { return _description; }
            set
            {
                if (_description == value)
                    return;
                _description = value;
                OnPropertyChanged("Description");
            }
        }

        /// <summary>
        /// Operator's image
        /// </summary>
        public ImageSource Image 
        {
            get
            {
                // The bitmap is built only on the first read that finds a non-empty ImagePath.
                // Later changes to ImagePath do not replace an image already cached.
                if (_image == null && !string.IsNullOrEmpty(ImagePath))
                {
                    _image = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImagePath, UriKind.RelativeOrAbsolute));
                }

                if (_image == null)
                {
                    // Dnd maps to the image stored as DefaultImageSupervisor. Any other
                    // OnlineState value falls out of the switch and returns the null _image.
                    switch (_status)
                    {
                        case OnlineState.Online:
                                return DefaultImageOnline;
                        case OnlineState.Away:
                                return DefaultImageAway;
                        case OnlineState.Dnd:
                                return DefaultImageSupervisor;
                        case OnlineState.Offline:
                                return DefaultImageOffline;
                    }
                }

                return _image;
            }
        }

        /// <summary>
        /// Is operator in desktop client mode
        /// </summary>
        public bool OnDesktop
        {
            get { return _onDesktop; }
            set
            {
                if (value == _onDesktop)
                    return;
                _onDesktop = value;
                OnPropertyChanged("OnDesktop");
            }
        }

        /// <summary>
        /// List of notification for this operator
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<OperatorBaseNotification> Notifications { get; set; }

        /// <summary>
        /// Current departments in whom operator works.
        /// </summary>
        public List<int> DepartmentIds { get; set; } = new List<int>();

        /// <summary>
        /// Default operator model
        /// </summary>
        public static Operator DefaultOperator = new Operator { Login = "Unknown", Name = "Unknown" };

        /// <summary>
        /// The message is recorded in Notifications before it is sent, so this operator's history
        /// shows it. It goes out through SendNotification with excludeJabberClients left at true.
        /// </summary>
        public void SendMessage(string message)
        {
            var messageNotification = new OperatorTextMessage { Message = message };
            Notifications.Add(messageNotification);
            SendNotification(messageNotification);
        }

        /// <summary>
        /// Copies by reflection every public property that has a setter: Login, Name, Status,
        /// Description, ImagePath, OnDesktop, Notifications and DepartmentIds. Each value goes
        /// through its setter, so the checking setters raise change events for differing values.
        /// The two collections become the very instances held by the source. Image and FullName
        /// have no setter and are skipped, and the private _image and _window are left untouched.
        /// </summary>
        public void CopyFrom(Operator source)
        {
            foreach (PropertyInfo propertyInfo in typeof(Operator).GetProperties())
            {
                if (propertyInfo.CanWrite)
                    propertyInfo.SetValue(this, propertyInfo.GetValue(source, null), null);
            }
        }

        public override string ToString()
        {
            // Example: an online operator named Support with login sup1 prints "Online Support
            // (sup1)".
            return string.Format("{0} {1} ({2})", Status, Name, Login);
        }

        #region Event raising
        /// <summary>
        /// Notifies about property changing
        /// </summary>
        /// <param name="propertyName">Name of changed property</param>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Occurs when some property is being changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// Sends notification to this operator
        /// </summary>
        /// <param name="notification">Notification that will be sent</param>
        public void SendNotification(OperatorBaseNotification notification, bool excludeJabberClients = true)
        {
            // From is the login of App.Operators.CurrentOperator, which must already be set
            // (Refresh assigns it). If it is still null, this line throws a
            // NullReferenceException.
            notification.Timestamp = DateTime.Now;
            notification.From = App.Operators.CurrentOperator.Login;
            notification.To = Login;
            OperatorCommand command = NotificationOperatorCommand.Create(notification);

            // With excludeJabberClients true, SendMessageToOperator drops the send for an operator
            // not marked OnDesktop.
            App.Operators.SendCommandToOperator(this, command, excludeJabberClients);
        }

        /// <summary>
        /// Receives notification from this operator
        /// </summary>
        /// <param name="notification">Notification that came from operator</param>
        public void ReceiveNotification(OperatorBaseNotification notification)
        {
            // The notification is appended before the window is shown, so the window opens with it
            // already in the list.
            Notifications.Add(notification);
            ShowWindow();
        }

        public void ShowWindow()
        {
            if (_window == null)
                _window = Views.Dialogs.OperatorDialogWindow.Create(this);

            // A visible window is left as it is and is not activated again. Only a hidden or
            // never-shown window is shown and brought to the front.
            if (_window.IsVisible == false)
            {
                _window.Show();
                _window.Activate();
            }
        }

        public void HideWindow()
        {
            // Hiding before the window was ever created does nothing.
            if (_window == null)
                return;

            _window.Hide();
        }
    }
}
