using System.ComponentModel;

namespace MeltaRo
{
    public abstract class ObservableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string name = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
