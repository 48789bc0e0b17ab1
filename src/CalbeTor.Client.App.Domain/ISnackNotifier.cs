/*
 * Exposes snack messages as an observable stream that subscribers can follow.
 */
using System;

namespace CalbeTor.Client.App.Domain
{
    public interface ISnackNotifier
    {
        IObservable<SnackMessage> Messages { get; }
    }
}
