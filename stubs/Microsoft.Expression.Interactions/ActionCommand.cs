// Stand-in for ActionCommand of Microsoft.Expression.Interactions (the Blend SDK, which can't be
// had): a command that runs the given action with the command parameter; it can always execute.
using System;
using System.Windows.Input;

namespace Microsoft.Expression.Interactivity.Core
{
    public class ActionCommand : ICommand
    {
        private readonly Action<object> _action;

        public ActionCommand(Action<object> action)
        {
            _action = action;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _action(parameter);
        }
    }
}
