/*
 * Provides a button whose popup content sits centered above it and which runs a command each time
 * it is checked. OnChecked executes OpeningCommand with OpeningCommandParameter when that command
 * allows it, while ClosePopupCommand, set in the constructor, unchecks the button. The popup's
 * position comes from a custom placement callback, and the content, title and commands are
 * dependency properties that can be bound from XAML.
 */
using DesktopClient.Model;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;


namespace DesktopClient.Controls
{
    /// <summary>
    /// Content written between the control's XAML tags goes into PopupContent rather than into any
    /// base content property.
    /// </summary>
    [System.Windows.Markup.ContentProperty("PopupContent")]
    [System.ComponentModel.DefaultProperty("PopupContent")]
    public class PopupButton : MenuButton
    {
      #region private fields, cosntructors

        public PopupButton()
        {
            // Use a theme style keyed to PopupButton, not the base class's style.
            this.DefaultStyleKey = typeof(PopupButton);
            CustomPopupPlacementCallback = AddTagWindowPlacement;
            // The default close action just unchecks the button; a binding or local value set
            // later replaces it.
            ClosePopupCommand = new RelayCommand(() => { this.IsChecked = false; });
        }

        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);
            // Because of the null check and the CanExecute guard, checking the button with no
            // command, or with a disabled one, does nothing beyond the base behaviour.
            if (this.OpeningCommand != null && this.OpeningCommand.CanExecute(this.OpeningCommandParameter)) {
                this.OpeningCommand.Execute(OpeningCommandParameter);
            }
        }

        /// <summary>
        /// Returns a single placement, so WPF has no fallback positions to try.
        /// </summary>
        CustomPopupPlacement[] AddTagWindowPlacement( Size popupsize, Size targetsize, Point offset ) {
            var ttplacementslist = new List<CustomPopupPlacement>();

            // Centers the popup horizontally on the target and puts its bottom edge at the
            // target's top; for example, a 200x100 popup over a 40x20 target gives (-80, -100).
            Point pp = new Point(-popupsize.Width / 2 + targetsize.Width / 2, -popupsize.Height);
            // A vertical primary axis tells WPF to move the popup vertically when it does not fit
            // on the screen.
            var vpu = new CustomPopupPlacement(pp, PopupPrimaryAxis.Vertical);
            ttplacementslist.Add(vpu);

            return ttplacementslist.ToArray();
        }


        #region Title Property
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(PopupButton), new PropertyMetadata(null));
        #endregion

        #region PopupContent Property
        public object PopupContent
        {
            get { return GetValue(PopupContentProperty); }
            set { SetValue(PopupContentProperty, value); }
        }
        public static readonly DependencyProperty PopupContentProperty =
            DependencyProperty.Register("PopupContent", typeof(object), typeof(PopupButton), new PropertyMetadata(null));
        #endregion

        #region ClosePopupCommand Property
        public ICommand ClosePopupCommand
        {
            get { return (ICommand)GetValue(ClosePopupCommandProperty); }
            set { SetValue(ClosePopupCommandProperty, value); }
        }
        public static readonly DependencyProperty ClosePopupCommandProperty =
            DependencyProperty.Register("ClosePopupCommand", typeof(ICommand), typeof(PopupButton), new PropertyMetadata(null));
        #endregion

        #region OpeningCommand Property
        public ICommand OpeningCommand
        {
            get { return (ICommand)GetValue(OpeningCommandProperty); }
            set { SetValue(OpeningCommandProperty, value); }
        }
        public static readonly DependencyProperty OpeningCommandProperty =
            DependencyProperty.Register("OpeningCommand", typeof(ICommand), typeof(PopupButton), new PropertyMetadata(null));
        #endregion

        #region OpeningCommandParameter Property
        public object OpeningCommandParameter
        {
            get { return GetValue(OpeningCommandParameterProperty); }
            set { SetValue(OpeningCommandParameterProperty, value); }
        }
        public static readonly DependencyProperty OpeningCommandParameterProperty =
            DependencyProperty.Register("OpeningCommandParameter", typeof(object), typeof(PopupButton), new PropertyMetadata(null));
        #endregion
    #endregion
  }
}
