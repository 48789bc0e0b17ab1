/*
 * Creates ILogger instances by name or by a type argument.
 */
namespace CalbeTor.Domain
{
    public interface ILogFactory
    {
        ILogger Create(string name);
        ILogger Create<T>();
    }
}
