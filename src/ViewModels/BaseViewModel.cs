using System.ComponentModel;

namespace PTM2.ViewModels
{
    /// <summary>
    /// Base of the view models and bindable models: raises PropertyChanged for a named property.
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
