/*
 * Provides ICommand implementations that wrap delegates for WPF bindings. The generic form casts
 * the command parameter to T and ties CanExecuteChanged to CommandManager.RequerySuggested. The
 * non-generic form ignores the parameter and raises CanExecuteChanged itself, on the UI thread. It
 * does so when a watched object reports a change to one of the listed properties.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Threading;
using DesktopClient.Classes;

namespace DesktopClient.Model
{
    /// <summary>
    /// Базовая реализация команды для использования в качестве биндингов WPF команд
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        readonly Action<T> _execute;
        readonly Predicate<T> _canExecute;

        public RelayCommand(Action<T> execute)
            : this(execute, null)
        { }

        public RelayCommand(Action<T> execute, Predicate<T> canExecute)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
        }

        [DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            // Without a predicate the command is always enabled. The parameter is cast to T, so a
            // parameter of another type throws InvalidCastException, and null throws when T is a
            // value type.
            return _canExecute == null ? true : _canExecute((T)parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add 
            {
                // With no predicate, handlers are never attached, because the answer cannot
                // change.
                if (_canExecute != null)
                    CommandManager.RequerySuggested += value;
            }
            remove 
            {
                if (_canExecute != null)
                    CommandManager.RequerySuggested -= value;
            }
        }
        
        public void Execute(object parameter)
        {
            // Uses the same cast as CanExecute, with the same failures.
            _execute((T)parameter);
        }
    }
    
    public class RelayCommand : ICommand
    {
        /// <summary>
        /// Raised only by UpdateCanExecute, which is wired up only by the constructor taking a
        /// change source.
        /// </summary>
        public event EventHandler CanExecuteChanged;
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;
        private readonly string[] _properties;

        public RelayCommand(Action execute) :
            this(execute, null)
        {

        }

        public RelayCommand(Action execute, Func<bool> canExecute)
        {
            if (execute == null) throw new ArgumentNullException("execute");
            _execute = execute;
            _canExecute = canExecute;
        }

        public RelayCommand(Action execute, Func<bool> canExecute, INotifyPropertyChanged canExecuteChaningSource, params string[] properties)
        {
            if (execute == null) throw new ArgumentNullException("execute");

            _properties = properties;

            // The source's PropertyChanged is subscribed through the listener rather than directly
            // to this command. The listener's action is assigned after subscribing and forwards
            // each changed property name to UpdateCanExecute. A null source makes construction
            // fail.
            var listener = new PropertyChangedWeakListener<RelayCommand>(this, canExecuteChaningSource);
            canExecuteChaningSource.PropertyChanged += listener.OnEvent;
            listener.OnEventAction = (i, s, e) => i.UpdateCanExecute(e.PropertyName);

            _execute = execute;
            _canExecute = canExecute;
        }

        private void UpdateCanExecute(string propertyName)
        {
            var handler = CanExecuteChanged;
            // When properties were given, only those names raise the event. Calling the
            // constructor with no names gives an empty array, which filters out every name.
            // Example: properties {"IsBusy"} reacts to IsBusy and ignores Name. With no subscriber
            // there is nothing to raise.
            if ((_properties != null && !_properties.Contains(propertyName)) || handler == null)
                return;

            // The handler captured above is invoked later on the UI thread. Exceptions from it are
            // reported and not rethrown.
            App.Miscalenious.DoOnUIThreadAsync(() =>
                                                   {
                                                       try
                                                       {
                                                           handler(this, EventArgs.Empty);
                                                       }
                                                       catch (Exception e)
                                                       {
                                                           ExceptionManager.Error(e, "", "UpdateCanExecute " + propertyName, "");
                                                       }
                                                   });
        }

        [DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            // No predicate means the command is always enabled; the parameter is ignored.
            return _canExecute == null || _canExecute();
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }
}
