/*
 * Accepts a callback to be stored for state-change notifications.
 */
using System;

namespace CalbeTor.Connections
{
    public interface IChangeState
    {
        void RegisterStateChangedCallback(Action action);
    }
}
