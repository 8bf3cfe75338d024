using System;
using System.ComponentModel;
using System.Windows;

namespace DesktopClient.Controls
{
    /// <summary>
    /// Menu button whose drop-down shows DropDown while checked. OnOpening is raised before it
    /// opens; setting Cancel leaves it closed.
    /// </summary>
    public class RibbonMenuButton : MenuButton
    {
        public static readonly DependencyProperty DropDownProperty =
            DependencyProperty.Register("DropDown", typeof(object), typeof(RibbonMenuButton), new PropertyMetadata(null));

        public RibbonMenuButton()
        {
            DefaultStyleKey = typeof(RibbonMenuButton);
        }

        /// <summary>
        /// Raised on each check, before the Checked event.
        /// </summary>
        public event EventHandler<CancelEventArgs> OnOpening;

        public object DropDown
        {
            get { return GetValue(DropDownProperty); }
            set { SetValue(DropDownProperty, value); }
        }

        protected override void OnChecked(RoutedEventArgs e)
        {
            // Each opening gets fresh args, so a Cancel from an earlier opening does not carry
            // over.
            var args = new CancelEventArgs();
            if (OnOpening != null)
                OnOpening(this, args);
            if (args.Cancel)
            {
                // Unchecking keeps the drop-down closed. Returning before base.OnChecked means no
                // Checked event is raised.
                IsChecked = false;
                return;
            }
            base.OnChecked(e);
        }
    }
}
