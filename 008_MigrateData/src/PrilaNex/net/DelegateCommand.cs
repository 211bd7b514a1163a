/*
 * Two ICommand implementations run a stored action that receives the command itself, and for
 * DelegateCommand<T> a typed argument as well, so one handler can read the invoking command's Name
 * and Data. Both report CanExecute as true and ignore CanExecuteChanged subscriptions, so bound
 * controls stay enabled.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;

namespace PrilaNex.net
{
    public class DelegateCommand : ICommand
    {
        private readonly Action<DelegateCommand> _executeMethod;

        /// <summary>
        /// A null action is accepted here; Execute then does nothing.
        /// </summary>
        public DelegateCommand(Action<DelegateCommand> executeMethod)
        {
            _executeMethod = executeMethod;
        }

        [DebuggerNonUserCode]
        public virtual void Execute()
        {
            if (_executeMethod != null)
            {
                _executeMethod(this);
            }
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            Execute();
        }

        public string Name { get; set; }

        public object Data { get; set; }

        public override string ToString()
        {
            // Without a Name this falls back to object.ToString, which gives the type's full name.
            if (!string.IsNullOrEmpty(Name))
            {
                return Name;
            }
            return base.ToString();
        }
    }

    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<DelegateCommand<T>, T> _executeMethod;

        public DelegateCommand(Action<DelegateCommand<T>, T> executeMethod)
        {
            // Unlike the non-generic command, a null action is rejected at construction.
            if (executeMethod == null)
            {
                throw new ArgumentNullException(nameof(executeMethod));
            }
            _executeMethod = executeMethod;
        }

        [DebuggerNonUserCode]
        public void Execute(T parameter)
        {
            if (_executeMethod != null)
            {
                _executeMethod(this, parameter);
            }
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            // A parameter of the wrong type returns without calling the action; null becomes
            // default(T), for example 0 for DelegateCommand<int>.
            if (parameter != null && !typeof(T).IsAssignableFrom(parameter.GetType()))
            {
                return;
            }
            Execute(parameter == null ? default(T) : (T)parameter);
        }

        public string Name { get; set; }

        public object Data { get; set; }
    }
}
