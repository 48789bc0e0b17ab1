/*
 * Relays snack messages through one subject: each Publish reaches every current Messages
 * subscriber, and messages published before a subscription are not replayed.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using CalbeTor.Client.App.Domain;

namespace CalbeTor.Client.App.Infrastructure
{
    /// <summary>
    /// Hands every published snack message to the notifier's subscribers.
    /// </summary>
    public class SnackBroker : ISnackPublisher, ISnackNotifier
    {
        private readonly Subject<SnackMessage> _messages = new Subject<SnackMessage>();

        /// <summary>
        /// AsObservable stops subscribers from casting back to the subject and publishing.
        /// </summary>
        public IObservable<SnackMessage> Messages => _messages.AsObservable();

        public void Publish(SnackMessage message)
        {
            _messages.OnNext(message);
        }
    }
}
