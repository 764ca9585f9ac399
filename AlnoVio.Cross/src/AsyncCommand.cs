/*
 * Wraps asynchronous delegates as a command for ICommand-based bindings. ExecuteAsync checks
 * CanExecute, which is false while a run is in progress or when the optional predicate refuses,
 * awaits the delegate, then raises CanExecuteChanged. ICommand.Execute starts ExecuteAsync without
 * awaiting it and passes the task, with the error handler, to FireAndForgetSafeAsync. The generic
 * subclass casts the parameter to T for both delegates.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using AlnoVio.Core;

namespace AlnoVio.Cross
{
    public class AsyncCommand : IAsyncCommand
    {
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Set only around the await in ExecuteAsync; while it is true, CanExecute returns false,
        /// so overlapping calls skip the delegate.
        /// </summary>
        private bool _isExecuting;
        private readonly Func<object, Task> _execute;
        private readonly Func<object, bool> _canExecute;
        private readonly IErrorHandler _errorHandler;

        public AsyncCommand(
            Func<Task> execute,
            IErrorHandler errorHandler = null)
            : this(_ => execute(), null, errorHandler)
        {
        }

        public AsyncCommand(
            Func<Task> execute,
            Func<bool> canExecute,
            IErrorHandler errorHandler = null)
            : this(_ => execute(), _ => canExecute(), errorHandler)
        {
        }

        public AsyncCommand(
            Func<object, Task> execute,
            IErrorHandler errorHandler = null)
            : this(execute, null, errorHandler)
        {
        }

        public AsyncCommand(
            Func<object, Task> execute,
            Func<object, bool> canExecute,
            IErrorHandler errorHandler = null)
        {
            _execute = execute;
            _canExecute = canExecute;
            _errorHandler = errorHandler;
        }

        public async Task ExecuteAsync(object parameter)
        {
            if (CanExecute(parameter))
            {
                try
                {
                    _isExecuting = true;
                    await _execute(parameter);
                }
                finally
                {
                    _isExecuting = false;
                }
            }

            // Raised whether or not the delegate ran, so bound controls check CanExecute again
            // once the busy flag clears; an exception from the delegate skips this line.
            ChangeCanExecute();
        }

        // Forced not to be async, because will break Xamarin.Forms Command behavior
        public bool CanExecute(object parameter)
        {
            // With no predicate, the command is enabled whenever it is idle.
            return _isExecuting == false && (_canExecute?.Invoke(parameter) ?? true);
        }

        public void ChangeCanExecute()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        #region Explicit implementations

        bool ICommand.CanExecute(object parameter)
        {
            return CanExecute(parameter);
        }

        void ICommand.Execute(object parameter)
        {
            // ICommand.Execute returns void, so the task cannot be awaited here.
            ExecuteAsync(parameter).FireAndForgetSafeAsync(_errorHandler);
        }

        #endregion
    }

    /// <summary>
    /// A parameter that is not a T fails at the cast when either delegate is invoked.
    /// </summary>
    public class AsyncCommand<T> : AsyncCommand
    {
        public AsyncCommand(
            Func<T, Task> execute,
            IErrorHandler errorHandler = null)
            : base(p => execute((T)p), errorHandler)
        {
        }

        public AsyncCommand(
            Func<T, Task> execute,
            Func<T, bool> canExecute,
            IErrorHandler errorHandler = null)
            : base(p => execute((T)p), p => canExecute((T)p), errorHandler)
        {
        }
    }
}
