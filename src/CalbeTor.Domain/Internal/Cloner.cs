/*
 * Creates a new TOut and copies onto it each public property of the instance's runtime type that
 * can be both read and written; values are assigned, so referenced objects are shared, not
 * duplicated.
 */
using System.Reflection;

namespace CalbeTor.Domain.Internal
{
    public class Cloner
    {
        public static TOut Clone<T, TOut>(T instance)
            where T : class
            where TOut : T, new()
        {
            var result = new TOut();
            var type = instance.GetType();
            foreach(var property in type.GetProperties())
            {
                if(property.CanWrite && property.CanRead)
                {
                    property.SetValue(result, property.GetValue(instance));
                }
            }

            return result;
        }
    }
}
