/*
 * A tab view model with a header and a bindable text body. Setting Text raises a change
 * notification through the base SetValue.
 */
using CalbeTor.Client.App.ViewModels;

namespace CalbeTor.Client.App.Components.Shared
{
    public class TextTabViewModel : TabItemViewModel
    {
        private string _text;

        public TextTabViewModel()
        {
        }

        public TextTabViewModel(string header) : this()
        {
            Header = header;
        }
        public string Text
        {
            get { return _text; }
            set { SetValue(ref _text, value); }
        }
    }
}
