/*
 * A modal message box with an icon and a fixed set of buttons. The private constructor chooses
 * which buttons show and wires each one to set DialogResult, which closes the window. Each static
 * Show method builds one box, sets its icon in an object initializer, blocks on ShowDialog and
 * only then runs the optional callback. ShowQuestion alone passes the user's answer to its
 * callback.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DesktopClient.Controls;
using System.Windows.Media.Imaging;

namespace DesktopClient.View
{
    public partial class RhMessageBox : RhWindow
    {
        private RhMessageBox ( string message , string title , bool yes , bool no , bool close , bool ok )
        {
            // The caller's window is not made the owner of the box.
            Owner = null;        
            InitializeComponent();
            Title = title;
            txtMessage.Text = message; 
            cmdYes.Visibility = yes ? Visibility.Visible : Visibility.Collapsed;
            cmdNo.Visibility = no ? Visibility.Visible : Visibility.Collapsed;
            cmdClose.Visibility = close ? Visibility.Visible : Visibility.Collapsed;
            cmdOk.Visibility = ok ? Visibility.Visible : Visibility.Collapsed;
            cmdYes.Click += ( sender , e ) => DialogResult = true;
            cmdNo.Click += ( sender , e ) => DialogResult = false;
            cmdClose.Click += ( sender , e ) => DialogResult = false;
            cmdOk.Click += ( sender , e ) => DialogResult = true;
            // The icon starts hidden; each Show method's object initializer runs after this
            // constructor, so it sets the icon source and makes it visible again.
            image.Visibility = Visibility.Collapsed;
            // Escape counts as No or Close and Return as Yes or Ok, whatever buttons are shown.
            PreviewKeyUp += (s, e) =>
            {
                if (e.Key == Key.Escape)
                    DialogResult = false;
                else if (e.Key == Key.Return)
                    DialogResult = true;
            };

            // Focus returns false when Ok cannot take focus, such as when it is collapsed in a
            // question box, so No gets focus instead.
            if(!cmdOk.Focus() )
                cmdNo.Focus();
        }

        /// <summary>
        /// The callback runs after the box has closed, on the same thread.
        /// </summary>
        public static void ShowNotification ( string message , string title , Action callback = null )
        {
            new RhMessageBox(message, title, false, false, false, true)
            {
                image = {Source = new BitmapImage( new Uri( @"/Media/Images/information.png" , UriKind.RelativeOrAbsolute ) ) , Visibility = Visibility.Visible}
            }.ShowDialog();

            if ( callback != null ) 
                callback();
        }

        public static void ShowWarning ( string message , string title , Action callback = null )
        {
            new RhMessageBox ( message , title , false , false , false , true )
            {
                image = { Source = new BitmapImage( new Uri( @"/Media/Images/warning.png" , UriKind.RelativeOrAbsolute ) ), Visibility = Visibility.Visible}
            }.ShowDialog();

            if ( callback != null ) 
                callback();
        }
        
        public static void ShowError(string message , string title , Action callback = null )
        {
            new RhMessageBox(message, title, false, false, false, true)
            {
                image = {Source = new BitmapImage( new Uri( @"/Media/Images/Error.png" , UriKind.RelativeOrAbsolute))    , Visibility = Visibility.Visible}
            }.ShowDialog(); 
            
            if ( callback != null ) 
                callback();
        }

        /// <summary>
        /// The callback has no default here, so callers must pass one, though null is still
        /// accepted.
        /// </summary>
        public static void ShowExclamation(string message , string title , Action callback )
        {
            new RhMessageBox ( message , title , false , false , false , true )
            {
                image = { Source = new BitmapImage( new Uri( @"/Media/Images/exclamation.png" , UriKind.RelativeOrAbsolute ) ), Visibility = Visibility.Visible}
            }.ShowDialog();

            if ( callback != null ) 
                callback();
        }

        public static void ShowQuestion(string message , string title , Action<bool> callback = null )
        {
            var result = new RhMessageBox ( message , title , true , true , false , false )
            {
                image = { Source = new BitmapImage( new Uri( @"/Media/Images/question.png" , UriKind.RelativeOrAbsolute ) ), Visibility = Visibility.Visible}
            }.ShowDialog();
           
            // ShowDialog gives null when the box closes without a result; the answer is then
            // false. For example, Yes gives true, and No or Escape gives false.
            var value = result.GetValueOrDefault() && result.HasValue;
            if ( callback != null ) 
                callback(value);
        }        
    }
}
