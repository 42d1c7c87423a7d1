using System.ComponentModel;

namespace X3000ControlCenterClient
{
    /// <summary>
    /// Basis aller View-Models: meldet geänderte Eigenschaften an die Bindungen.
    /// </summary>
    public class MVVMBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
