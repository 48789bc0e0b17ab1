/*
 * Rules for T. Validate runs, in insertion order, every rule registered for the given property and
 * returns the errors of the ones that fail, or an empty list if none match.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace CalbeTor.Client.App.ViewModels.Validation
{
    public sealed class RuleCollection<T> : Collection<Rule<T>>
    {
        public IEnumerable<object> Validate(T item, string propertyName)
        {
            var propErrors = new List<object>();

            foreach (var rule in this)
            {
                if (rule.PropertyName == propertyName)
                {
                    if (!rule.Validate(item))
                        propErrors.Add(rule.Error);
                }
            }

            return (propErrors);
        }
    }
}
