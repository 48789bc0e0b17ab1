/*
 * Abstract validation rule bound to one property name and an error object. Validate returns true
 * when the object passes.
 */
using System;
using System.Linq.Expressions;

namespace CalbeTor.Client.App.ViewModels.Validation
{
    public abstract class Rule<T>
    {
        public string PropertyName { get; }
        public object Error { get; protected set; }

        protected Rule(string propertyName, object error)
        {
            PropertyName = propertyName ?? throw new ArgumentNullException("propertyName");
            // A null error becomes an empty string, so a rule built with no error still yields a
            // non-null error.
            Error = error ?? string.Empty;
        }

        public abstract bool Validate(T obj);

        protected static string GetPropertyName<Tx>(Expression<Func<Tx, object>> expression)
        {
            MemberExpression memberExpression;
            if (expression.Body is MemberExpression)
            {
                memberExpression = (MemberExpression)expression.Body;
            }
            else
            {
                // Covers lambdas such as x => x.Count on a value-type property, where the member
                // access is wrapped in a conversion to object. Any other body shape throws
                // InvalidCastException.
                memberExpression = (MemberExpression)((UnaryExpression)expression.Body).Operand;
            }

            return (memberExpression.Member.Name);
        }
    }
}
