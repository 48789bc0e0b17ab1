/*
 * Stores the value each registered property holds at registration, together with its compiled
 * getter. Later calls can then tell whether the property still holds that value. Entries are keyed
 * by member name alone, so registering the same name twice throws.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace CalbeTor.Connections.Internal
{
  internal class DefaultValues
  {
    private readonly Dictionary<string /* property name */, Tuple<Delegate, object>> _defaultValues;

    public DefaultValues()
    {
      _defaultValues = new Dictionary<string /* property name */, Tuple<Delegate, object>>();
    }

    public void Add<TProp>(Expression<Func<TProp>> property)
    {
      var del = property.Compile();
      _defaultValues.Add(GetPropertyName(property), new Tuple<Delegate, object>(del, del.DynamicInvoke()));
    }

    public bool HasDefaultValue<TProp>(Expression<Func<TProp>> property)
    {
      var name = GetPropertyName(property);
      // A name that was never registered gives false, the same answer as a changed value.
      return _defaultValues.ContainsKey(name) &&
             EqualityComparer<TProp>.Default.Equals((TProp)_defaultValues[name].Item1.DynamicInvoke(), (TProp)_defaultValues[name].Item2);
    }

    protected string GetPropertyName<TProp>(Expression<Func<TProp>> expression)
    {
      if (expression.Body is MemberExpression memberExpression)
        return memberExpression.Member.Name;

      // A body wrapped in a conversion is a UnaryExpression; its operand is taken as the member
      // access.
      return ((MemberExpression)((UnaryExpression)expression.Body).Operand).Member.Name;
    }
  }
}
