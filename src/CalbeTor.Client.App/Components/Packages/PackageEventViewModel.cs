/*
 * Turns a domain instance event into a category and a display message by testing the event's
 * runtime type against a fixed ladder of subclasses. The constructor does all the work once, and
 * the properties are read-only afterwards. Any subtype that no branch matches shows its full type
 * name as the message.
 */
using CalbeTor.Domain.Events;
using System;

namespace CalbeTor.Client.App.Components.Packages
{
    public class PackageEventViewModel
    {
        private InstanceEvent _event;

        public DateTime Created { get; }

        public string EventType { get; }

        public string Event { get; }

        public PackageEventViewModel(InstanceEvent evt)
        {
            _event = evt;
            // This is the local time the view model was built, not a time carried by the event.
            Created = DateTime.Now;
            // Each branch below overwrites this default, so it never survives construction.
            EventType = "PackageEvent";

            // The checks form an if/else chain, so an event that matches more than one base type
            // gets the category of the first match.
            if (evt is ConnectionEvent)
            {
                EventType = "Connection";

                if (evt is PackageConnectionEvent conEvent)
                    Event = conEvent.Connected ? "Package Connected" : "Package Disconnected";
                else if (evt is DeviceConnectionEvent devEvent)
                    Event = devEvent.Connected ? "Device Connected" : "Device Disconnected";
                else
                    Event = evt.GetType().ToString();
            }
            else if (evt is PackageEvent)
            {
                EventType = "Package";
                if (evt is PackageStateChangedEvent stateEvent)
                    Event = string.Format("State Changed to: {0}", stateEvent.CurrentState);
                else if (evt is PackageInstalledEvent installedEvent)
                    Event = "Package version " + installedEvent.Version + " installed";
                else if (evt is PackageUpdatedEvent updatedEvent)
                    Event = "Package Updated from '" + updatedEvent.FromVersion + "' To '" + updatedEvent.ToVersion + "'";
                else if (evt is PackageUninstalledEvent)
                    Event = "Package Uninstalled";
                else if (evt is PackageErrorEvent errorEvent)
                {
                    // Errors override the Package category and show the raw error text as the
                    // message.
                    EventType = "Error";
                    Event = errorEvent.ErrorMessage;
                }
                else
                    Event = evt.GetType().ToString();
            }
            else if (evt is DeviceEvent)
            {
                EventType = "Device";
                if (evt is DeviceOrderEvent orderEvent)
                {
                    // Order and result events share the Device Data category, and the message ends
                    // with the order ID from the item's header.
                    EventType = "Device Data";
                    Event = "Order Received: " + orderEvent.Order.Header.OrderID;
                }
                else if (evt is DeviceResultEvent resultEvent)
                {
                    EventType = "Device Data";
                    Event = "Result Received: " + resultEvent.Result.Header.OrderID;
                }
                else
                    Event = evt.GetType().ToString();
            }
            else
            {
                // Events outside the three known base types are labelled Instance and show their
                // type name.
                EventType = "Instance";
                Event = evt.GetType().ToString();
            }
        }
    }
}
