/*
 * A rule whose check is a supplied predicate on the validated object. The property can be given by
 * name or picked out of a lambda, and a null predicate throws ArgumentNullException.
 */
using System;
using System.Linq.Expressions;

namespace CalbeTor.Client.App.ViewModels.Validation
{
    public sealed class DelegateRule<T> : Rule<T>
    {
        readonly Func<T, bool> _rule;

        public DelegateRule(Expression<Func<T, object>> expression, object error, Func<T, bool> rule) :
            this(GetPropertyName(expression), error, rule) { }

        public DelegateRule(string propertyName, object error, Func<T, bool> rule)
            : base(propertyName, error)
        {
            _rule = rule ?? throw new ArgumentNullException("rule");
        }

        public override bool Validate(T obj)
        {
            return _rule(obj);
        }
    }
}
