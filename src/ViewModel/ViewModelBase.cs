using System;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Threading;

namespace VODRecorder2.ViewModel
{
    /// <summary>
    /// Base of the view models: change notification, and the Dispatcher of the thread that made it.
    /// </summary>
    public class ViewModelBase : DispatcherObject, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Command that runs an action.
    /// </summary>
    public class DeletgateCommand : ICommand
    {
        private readonly Action _Execute;

        public DeletgateCommand(Action execute)
        {
            _Execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _Execute();
    }

    /// <summary>
    /// Command that runs an action on its parameter.
    /// </summary>
    public class DeletgateCommand<T> : ICommand
    {
        private readonly Action<T> _Execute;

        public DeletgateCommand(Action<T> execute)
        {
            _Execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _Execute((T)parameter);
    }
}
