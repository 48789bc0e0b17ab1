/*
 * Lifecycle states of a PackageInstance; Unknown, the zero value, is its starting state.
 */
namespace CalbeTor.Domain
{
    public enum PackageState
    {
        Unknown = 0,
        Stopped = 1,
        Running = 2,
        Failed = 3
    }
}
