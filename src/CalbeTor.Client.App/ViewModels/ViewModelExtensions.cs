/*
 * GetDefaultValue gives default(type) at run time: a new zeroed instance for value types, null
 * otherwise. ForEach applies an action to each item and treats a null sequence as empty.
 */
using System;
using System.Collections.Generic;

namespace CalbeTor.Client.App.ViewModels
{
    public static class ViewModelExtensions
    {
        public static object GetDefaultValue(this Type type)
        {
            if (type.IsValueType)
                return Activator.CreateInstance(type);

            return null;
        }

        public static void ForEach<T>(this IEnumerable<T> self, Action<T> action)
        {
            if (self == null)
                return;

            foreach (var item in self)
            {
                action(item);
            }
        }
    }
}
