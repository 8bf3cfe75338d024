/*
 * Turns the Return key into a command call: pressing it runs OnEnterCommand with the box's current
 * text, if the command is set and can run. Return is always marked handled, so the TextBox never
 * processes it itself. Every other key goes through normal TextBox handling.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DesktopClient.Controls {
    public class TextBoxWithCommands : TextBox
    {
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Return is consumed even when there is no command or the command cannot run, so
            // pressing it never reaches the base TextBox.
            if (e.Key == Key.Return) {
                if (OnEnterCommand != null && OnEnterCommand.CanExecute(Text)) {
                    OnEnterCommand.Execute(Text);
                }

                e.Handled = true;
            } else
                base.OnKeyDown(e);
        }

        /// <summary>
        /// Receives the current Text as its parameter for both CanExecute and Execute.
        /// </summary>
        public static readonly DependencyProperty OnEnterCommandProperty = DependencyProperty.Register(
            "OnEnterCommand", typeof (ICommand), typeof (TextBoxWithCommands), new PropertyMetadata(default(ICommand)));

        public ICommand OnEnterCommand
        {
            get
            {
                return (ICommand) GetValue(OnEnterCommandProperty);
            }
            set { SetValue(OnEnterCommandProperty, value); }
        }
    }
}
