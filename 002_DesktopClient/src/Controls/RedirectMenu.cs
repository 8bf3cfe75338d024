using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DesktopClient.Model;

namespace DesktopClient.Controls
{
    /// <summary>
    /// Menu of a RedirectButton: its items are the departments, SelectedItem is the department
    /// whose operators are listed, and a click on an operator goes to OnClicked.
    /// </summary>
    public class RedirectMenu : ItemsControl
    {
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(object), typeof(RedirectMenu), new PropertyMetadata(null));

        public RedirectMenu()
        {
            DefaultStyleKey = typeof(RedirectMenu);
            ClickCommand = new RelayCommand<Operator>(op =>
            {
                if (OnClicked != null)
                    OnClicked(op);
            });
        }

        public Action<Operator> OnClicked { get; set; }

        /// <summary>
        /// Bound by the operator entries of the template.
        /// </summary>
        public ICommand ClickCommand { get; private set; }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }
    }
}
