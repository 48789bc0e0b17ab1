/*
 * Adds rule-based validation to a view model and reports it through INotifyDataErrorInfo. Rules
 * sit in one static RuleCollection per closed type T, where T is the derived class itself, so
 * every instance of that class shares them. Each property notification reruns that property's
 * rules and stores the result in a per-instance ErrorStore. ErrorsChanged is raised only when the
 * store reports a change. The constructor validates every ruled property once.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CalbeTor.Client.App.ViewModels.Validation
{
    public class BaseValidationViewModel<T> : BaseViewModel, INotifyDataErrorInfo
        where T : BaseValidationViewModel<T>
    {
        private ErrorStore _errorStore;

        protected static RuleCollection<T> Rules => _rules;

        public BaseValidationViewModel()
        {
            DemandErrorStoreInitialized();
        }

        protected void DemandErrorStoreInitialized()
        {
            if (_errorStore == null)
            {
                _errorStore = new ErrorStore();
                UpdateAllPropertiesState();
            }
        }

        protected override void Notify(string property)
        {
            base.Notify(property);
            ValidateProperty(property);
        }

        private void UpdateAllPropertiesState()
        {
            // A property with several rules appears once per rule, so it is validated that many
            // times.
            _rules.Select(x => x.PropertyName).ForEach(ValidateProperty);
        }

        protected void ValidateProperty(string propertyName)
        {
            // The cast relies on T being the concrete class, as the constraint intends, and throws
            // if a class names a different T.
            var propertyErrors = _rules.Validate((T)this, propertyName).ToList();

            if (_errorStore.SetPropertyErrors(propertyName, propertyErrors))
            {
                OnErrorsChanged(propertyName);
            }
        }

        protected virtual void OnErrorsChanged([CallerMemberName]string propertyName = null)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }

        private static readonly RuleCollection<T> _rules = new RuleCollection<T>();

        #region Implementation of INotifyDataErrorInfo

        public bool HasErrors
        {
            get
            {
                if (_errorStore == null)
                    return false;

                return _errorStore.HasErrors;
            }
        }

        public event System.EventHandler<System.ComponentModel.DataErrorsChangedEventArgs> ErrorsChanged;

        IEnumerable INotifyDataErrorInfo.GetErrors(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
                return Enumerable.Empty<string>();

            return _errorStore.GetPropertyErrors(propertyName);
        }

        #endregion Implementation of INotifyDataErrorInfo
    }
}
