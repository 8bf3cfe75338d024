/*
 * A chat window for one operator, bound to that operator object. Enter or a send button passes the
 * typed text to the operator and clears the box. Changes to the operator's notification collection
 * scroll the conversation to its end once its ScrollViewer has loaded. Closing hides the window
 * instead, so the same instance can be shown again.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DesktopClient.Controls;
using DesktopClient.Model;

namespace DesktopClient.Views.Dialogs
{
    public partial class OperatorDialogWindow : RhWindow
    {
        private readonly Operator _operator;
        private ScrollViewer _scroll;

        public static Window Create(Operator @operator)
        {
            return new OperatorDialogWindow(@operator);
        }

        public OperatorDialogWindow( Operator @operator )
        {
            InitializeComponent();

            _operator = @operator;
            DataContext = _operator;

            txtMessage.KeyDown += (s, e) => 
            {
                if(e.Key == Key.Return)
                    SendMessage();
            };

            Title = string.Format( "{0} ({1})" , _operator.Name, _operator.Login );

            // The event goes through a listener that hands this window to the action as i, so the
            // handler uses that instance and does not capture this.
            var weak = new Classes.CollectionChangedWeakListener<OperatorDialogWindow>(this, _operator.Notifications);
            _operator.Notifications.CollectionChanged += weak.OnEvent;
            weak.OnEventAction = (i,s,e) => i.MessagesUpdated();

            Loaded +=  (sender, args) => txtMessage.Focus();
        }

        private void MessagesUpdated()
        {
            // Updates that arrive before the ScrollViewer has loaded are ignored.
            if ( _scroll == null )
                return;

            _scroll.ScrollToEnd();
        }

        private void SendMessage ( object sender , RoutedEventArgs e )
        {
            SendMessage();
        }

        private void SendMessage()
        {
            _operator.SendMessage( txtMessage.Text );
            // The text is cleared only after the operator has been given it.
            txtMessage.Text = "";
        }

        protected override void OnClosing ( CancelEventArgs e )
        {
            // Closing is cancelled, and Hide is queued on the dispatcher instead of being called
            // from inside the Closing handler.
            e.Cancel = true;

            Dispatcher.BeginInvoke( new System.Action( Hide ) );
        }

        private void scrollViewer_Loaded ( object sender , RoutedEventArgs e )
        {
            // Only the first ScrollViewer that reports Loaded is kept.
            if ( _scroll != null )
                return;

            _scroll = sender as ScrollViewer;
        }
    }
}
