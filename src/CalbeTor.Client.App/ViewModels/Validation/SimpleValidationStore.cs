/*
 * Manual validation: each rule pairs a property name and message with a parameterless check,
 * typically a closure, and remembers whether its last run failed. Validate runs a property's rules
 * in insertion order and stops at the first failure, returning its message, or null if all pass.
 * HasErrors and FirstError only read the remembered flags, so a rule that has never run counts as
 * passing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace CalbeTor.Client.App.ViewModels.Validation
{
    /// <summary>
    /// Allows a very pedantic and manual validation prosess. 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class SimpleValidationStore<T>
    {
        private List<Rule> _rules = new List<Rule>();

        public class Rule
        {
            private Func<bool> _validator;

            public string Property { get; }
            public string ErrorMessage { get; }

            public bool Raised { get; private set; }

            public bool IsValid()
            {
                var success = _validator();

                Raised = !success;
                return success;
            }

            public Rule(string property, string errorMessage, Func<bool> validator)
            {
                Property = property;
                ErrorMessage = errorMessage;
                _validator = validator;
            }
        }

        public string FirstError()
        { 
            return _rules.Where(x => x.Raised).FirstOrDefault()?.ErrorMessage;
        }

        public bool HasErrors()
        {
            return _rules.Any(x => x.Raised);
        }

        public string Validate(string property)
        {
            // Because of the early return, later rules for the same property keep their previous
            // Raised flag.
            foreach(var rule in _rules.Where(x => x.Property == property))
            {
                if (!rule.IsValid())
                    return (rule.ErrorMessage);
            }

            return (null);
        }

        public void AddRule(string property, string errorMessage, Func<bool> validator)
        {
            _rules.Add(new Rule(property, errorMessage, validator));
        }

        /// <summary>
        /// T only types the lambda; the validator itself is never given a T.
        /// </summary>
        public void AddRule(Expression<Func<T, object>> propertyExpression, string errorMessage, Func<bool> validator)
        {
            AddRule(GetPropertyName(propertyExpression), errorMessage, validator);
        }

        protected static string GetPropertyName<Tx>(Expression<Func<Tx, object>> expression)
        {
            MemberExpression memberExpression;
            if (expression.Body is MemberExpression)
            {
                memberExpression = (MemberExpression)expression.Body;
            }
            else
            {
                // Unwraps the conversion to object added around value-type members; any other body
                // shape throws InvalidCastException.
                memberExpression = (MemberExpression)((UnaryExpression)expression.Body).Operand;
            }

            return (memberExpression.Member.Name);
        }

    }
}
