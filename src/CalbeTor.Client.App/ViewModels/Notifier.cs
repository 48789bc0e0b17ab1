using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CalbeTor.Client.App.ViewModels
{
    /// <summary>
    /// Raises PropertyChanged for bound properties.
    /// </summary>
    public class Notifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores a changed value, notifies, then runs onChanged; an equal value changes nothing.
        /// </summary>
        protected bool SetValue<T>(ref T field, T value, Action onChanged = null, [CallerMemberName] string property = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            Notify(property);
            onChanged?.Invoke();
            return true;
        }

        protected virtual void Notify(string property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }
}
