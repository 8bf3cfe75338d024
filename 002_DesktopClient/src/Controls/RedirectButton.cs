/*
 * Menu button for redirecting. It gives its menu a callback for clicked operators that runs
 * ClickedCommand. Its own SelectCommand stores the chosen item as the menu's selection and, for a
 * department, refreshes its operators. Left mouse presses and releases on the button are marked
 * handled, so they route no further.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DesktopClient.Model;
using DesktopClient.Properties;
using DesktopClient.Model.Companies;


namespace DesktopClient.Controls
{
    public class RedirectButton : MenuButton
    {
        public static readonly DependencyProperty ClickedCommandProperty =
            DependencyProperty.Register("ClickedCommand", typeof (ICommand), typeof (RedirectButton), new PropertyMetadata(null));

        public ICommand ClickedCommand
        {
            get { return (ICommand) GetValue(ClickedCommandProperty); }
            set { SetValue(ClickedCommandProperty, value); }
        }

        public static readonly DependencyProperty SelectCommandProperty =
            DependencyProperty.Register("SelectCommand", typeof(ICommand), typeof(RedirectButton), new PropertyMetadata(null));

        public ICommand SelectCommand
        {
            get { return (ICommand) GetValue(SelectCommandProperty); }
            set { SetValue(SelectCommandProperty, value); }
        }


        public RedirectButton()
        {
            DefaultStyleKey = typeof(RedirectButton);
            // Assigned in the constructor, so each button has its own select command unless a
            // binding or setter replaces it.
            SelectCommand = new RelayCommand<object>(OnSelected);
            MouseLeftButtonDown += (s, e) =>
                        {
                            e.Handled = true;
                        };
            MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
            };
        }
        
        /// <summary>
        /// The clicked callback is wired only after the base template setup, with _menu treated as
        /// a RedirectMenu.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
   
               ((RedirectMenu)_menu).OnClicked = OnClicked;
            

        }

        /// <summary>
        /// When the command is null or CanExecute refuses the operator, the click is dropped
        /// silently.
        /// </summary>
        void OnClicked(Operator data)
        {
            if(ClickedCommand!=null && ClickedCommand.CanExecute(data))
                ClickedCommand.Execute(data);
        }


        /// <summary>
        /// Any parameter becomes the menu's selection; only a Department also refreshes its
        /// operators.
        /// </summary>
        void OnSelected(object param)
        {
            var department = param as Department;
            ((RedirectMenu)_menu).SelectedItem = param;
            if (department != null)
                department.Operators.Refresh();
        }
    }
}
