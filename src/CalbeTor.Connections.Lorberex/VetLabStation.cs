/*
 * Holds one station's ID, name, address and version as read-only values, filled from a polled
 * application entry in IVLSConnection.
 */
using System;

namespace CalbeTor.Connections.Lorberex
{
    public class VetLabStation
    {
        public string ID { get; }
        public string Name { get; }
        public string Address { get; }
        public int Version { get; }

        public VetLabStation(string id, string name, string address, int version)
        {
            ID = id;
            Name = name;
            Address = address;
            Version = version;
        }
    }
}
