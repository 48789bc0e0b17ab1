/*
 * Keeps an error list per property plus a running total across all properties, so HasErrors needs
 * no scan of the dictionary.
 */
using System.Collections.Generic;

namespace CalbeTor.Client.App.ViewModels.Validation
{
    internal class ErrorStore
    {
        private Dictionary<string, List<object>> _store = new Dictionary<string, List<object>>();
        private int _errorCount;

        public bool HasErrors => _errorCount > 0;

        public bool SetPropertyErrors(string propertyName, List<object> errors)
        {
            // Looking up a property not seen before also stores an empty list for it.
            var propErrors = GetPropertyErrors(propertyName);

            // Any non-empty side counts as a change, even when the lists match: for example, old
            // [A] and new [A] still return true.
            if (propErrors.Count == 0 && errors.Count == 0)
                return false;

            _errorCount -= propErrors.Count;

            propErrors.Clear();

            if (errors.Count > 0)
            {
                _errorCount += errors.Count;
                propErrors.AddRange(errors);
            }

            return true;
        }

        public List<object> GetPropertyErrors(string propertyName)
        {
            if (!_store.TryGetValue(propertyName, out var propErrors))
            {
                propErrors = new List<object>();
                _store.Add(propertyName, propErrors);
            }

            return (propErrors);
        }
    }
}
