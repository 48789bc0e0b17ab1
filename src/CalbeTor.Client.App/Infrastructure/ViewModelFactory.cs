using CalbeTor.Client.App.Domain;
using StructureMap;

namespace CalbeTor.Client.App.Infrastructure
{
    /// <summary>
    /// Creates view models and services from the container it is given.
    /// </summary>
    public class ViewModelFactory : IObjectFactory
    {
        private readonly IContainer _container;

        public ViewModelFactory(IContainer container)
        {
            _container = container;
        }

        public T Create<T>() where T : class
        {
            return _container.GetInstance<T>();
        }
    }
}
