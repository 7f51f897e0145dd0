// Stand-ins for the vendor's common infrastructure: contracts, view-model base types, logging and
// extensions, written from the panel's calls.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Talrotro.OfficeTools.Infrastructure.Common.Contracts
{
    public interface ISyncContext
    {
        /// <summary>
        /// The panel always passes false: use the calling thread's synchronization context.
        /// </summary>
        void Run(bool ownThread);

        void Post(SendOrPostCallback callback, object state);
    }

    /// <summary>
    /// Handed in by an in-process host; nothing here implements it.
    /// </summary>
    public interface IContainer
    {
        T Resolve<T>();
        bool TryResolve<T>(out T instance);
    }
}

namespace Talrotro.OfficeTools.Infrastructure.Hosts.Contracts
{
    /// <summary>
    /// Handed in by an in-process host; nothing here implements it.
    /// </summary>
    public interface IApplicationContext
    {
        bool IsInProcess { get; }
    }
}

namespace Talrotro.OfficeTools.Infrastructure.Common.Types
{
    public class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class DelegateCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public DelegateCommand(Action<object> execute, Predicate<object> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// WPF asks again whenever its command manager suggests it.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }

    public static class InfrastructureLogger
    {
        public static void SafeWrite(TraceLevel level, string text)
        {
            Trace.WriteLine(text, level.ToString());
        }
    }
}

namespace Talrotro.OfficeTools.Infrastructure.Common.Extensions
{
    public static class Extensions
    {
        public static void Log(this Exception exception, MethodBase method)
        {
            Log(exception, method, null);
        }

        public static void Log(this Exception exception, MethodBase method, string message)
        {
            Trace.WriteLine($"{method?.DeclaringType?.Name}.{method?.Name}: {message} {exception}", "Error");
        }

        /// <summary>
        /// The element itself when it is a T, else its nearest ancestor that is, through the
        /// visual tree and, where that ends, the logical tree; null when there is none.
        /// </summary>
        public static T GetVisualOrLogicalParent<T>(this DependencyObject element) where T : class
        {
            var current = element;
            while (current != null && !(current is T))
            {
                var visualParent = current is Visual || current is Visual3D ? VisualTreeHelper.GetParent(current) : null;
                current = visualParent ?? LogicalTreeHelper.GetParent(current);
            }
            return current as T;
        }
    }
}
