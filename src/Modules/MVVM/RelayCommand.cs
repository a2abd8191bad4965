/*
 * An ICommand that can always run and passes the command parameter to the delegate given to its
 * constructor.
 */
using System;
using System.Windows.Input;

namespace VirtualCamera.Modules.MVVM
{
    /// <summary>
    /// 執行指定動作的命令
    /// </summary>
    class RelayCommand : ICommand
    {
        private readonly Action<object> _Execute;

        public RelayCommand(Action<object> execute)
        {
            _Execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            // Because CanExecute never changes, subscriptions are discarded and the event is never
            // raised.
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => true;

        /// <summary>
        /// A null delegate makes Execute do nothing.
        /// </summary>
        public void Execute(object parameter) => _Execute?.Invoke(parameter);
    }
}
