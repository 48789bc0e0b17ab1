/*
 * Publishes one snack message per call through a single method that returns nothing.
 */
namespace CalbeTor.Client.App.Domain
{
    public interface ISnackPublisher
    {
        void Publish(SnackMessage message);
    }
}
