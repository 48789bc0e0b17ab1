/*
 * A bindable item list with a selected item. Setting SelectedItem goes through SetValue with
 * OnSelectedItemChanged, which invokes the optional callback given to the constructor.
 */
using System;
using System.Collections.ObjectModel;

namespace CalbeTor.Client.App.ViewModels
{
    public class SelectableCollection<T> : BaseViewModel
    {
        private Action _selectionChanged;
        private T _selectedItem;

        public T SelectedItem
        {
            get => _selectedItem;
            set => SetValue<T>(ref _selectedItem, value, OnSelectedItemChanged);
        }

        public ObservableCollection<T> Items { get; } = new ObservableCollection<T>();

        /// <summary>
        /// No callback is stored here, so the null-conditional invoke in OnSelectedItemChanged does
        /// nothing.
        /// </summary>
        public SelectableCollection() { }

        public SelectableCollection(Action onSelectionChanged)
        {
            _selectionChanged = onSelectionChanged;
        }

        private void OnSelectedItemChanged()
        {
            _selectionChanged?.Invoke();
        }
    }
}
