// Stand-in for Prism.Core's Prism.Commands.DelegateCommand (Prism is not served here).
using System;
using System.Windows.Input;

namespace Prism.Commands
{
    public class DelegateCommand : ICommand
    {
        private readonly Action m_executeMethod;
        private readonly Func<bool> m_canExecuteMethod;

        public DelegateCommand(Action executeMethod) : this(executeMethod, null)
        {
        }

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            m_executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            // This stub accepts a null canExecuteMethod and then always reports executable; Prism
            // throws ArgumentNullException instead.
            m_canExecuteMethod = canExecuteMethod;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return m_canExecuteMethod == null || m_canExecuteMethod();
        }

        public void Execute(object parameter)
        {
            m_executeMethod();
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
