/*
 * Border that runs a bound ICommand, passing CommandParameter, when it is pressed with the left
 * mouse button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DesktopClient.Controls
{
    public class ClickBorder: Border
    {
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register("Command", typeof(ICommand), typeof(ClickBorder), new PropertyMetadata(null));

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.Register("CommandParameter", typeof(object), typeof(ClickBorder), new PropertyMetadata(null));

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public ClickBorder()
        {
            // Contrary to Buttons, Borders do not support out-of-the-box Command invokation
            MouseLeftButtonDown += (_, _1) =>
            {
                // Fires on button press rather than release. It does nothing when no command is
                // set or when CanExecute returns false for the current parameter.
                if (Command == null || !Command.CanExecute(CommandParameter)) { return; }
                Command.Execute(CommandParameter);
            };
        }
    }
}
