/*
 * Holds the fields of one tag entry for data binding. Only Description can change after
 * construction, and every change raises PropertyChanged so bound views refresh.
 */
using System;
using System.ComponentModel;

namespace FENVALIN.UI
{
    public class TagDescriptionDataWrapper : INotifyPropertyChanged
    {
        private string __description;

        public Guid Key { get; }

        public string ItemNumbers { get; }

        public string Mfr { get; }

        public string Model { get; }

        public string Category { get; }

        public string Spec { get; }

        public string Description
        {
            get => __description;
            // Raises the event on every set, even when the value is the same.
            set
            {
                __description = value;
                OnPropertyChanged(nameof (Description));
            }
        }

        public TagDescriptionDataWrapper(
          Guid key,
          string items,
          string mfr,
          string model,
          string category,
          string spec,
          string description)
        {
            Key = key;
            ItemNumbers = items;
            Mfr = mfr;
            Model = model;
            Category = category;
            Spec = spec;
            // Goes through the setter, but no handler can be attached yet during construction.
            Description = description;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string prop)
        {
            // The handler is read into a local once, so the null check and the call use the same
            // delegate.
            var propertyChanged = PropertyChanged;
            if (propertyChanged == null)
                return;

            propertyChanged(this, new PropertyChangedEventArgs(prop));
        }
    }
}
