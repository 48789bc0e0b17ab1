/*
 * Creates an instance of a requested reference type through one generic method.
 */
namespace CalbeTor.Client.App.Domain
{
    public interface IObjectFactory
    {
        T Create<T>() where T : class;
    }
}
