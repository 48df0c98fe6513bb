using System.ComponentModel;

namespace FENVALIN.UI
{
    /// <summary>
    /// Base of the binding wrappers around the stored schedule settings: Settings is the wrapped
    /// object, edits write straight through to it, and OnPropertyChanged("") refreshes every binding.
    /// </summary>
    public abstract class AdvancedSettingsWrapperBase<T> : INotifyPropertyChanged
    {
        public T Settings { get; }

        protected AdvancedSettingsWrapperBase(T settings)
        {
            Settings = settings;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string prop)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }
    }
}
