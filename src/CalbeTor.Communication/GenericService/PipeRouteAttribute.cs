using System;

namespace CalbeTor.Communication.GenericService
{
    /// <summary>
    /// Marks a GenericService method as a route, under the given name or the method's own.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PipeRouteAttribute : Attribute
    {
        public string Name { get; }

        public PipeRouteAttribute(string name = null)
        {
            Name = name;
        }
    }
}
