/*
 * Minimal INotifyPropertyChanged base. OnPropertyChanged raises PropertyChanged with the given
 * name when there are subscribers.
 */
using System.ComponentModel;

namespace Talrotro.OfficeTools.Audit.ViewModels
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            // The local copy keeps a handler removed on another thread from causing a null
            // invocation.
            var e = PropertyChanged;
            if (null != e)
                e(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
