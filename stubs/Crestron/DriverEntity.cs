// Stand-in for a device entity of the Crestron host (the Crestron host SDK is not here): a paired
// device as the host shows and uses it, with its live values, the actions the host runs, the events
// it raises and the configuration the host applies to it.
using System;
using System.Collections.Concurrent;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.EntityModel
{
    public class DriverEntity
    {
        public string Id;
        public string Name;
        public string Category;
        public DataDrivenConfigurationController ConfigurationController;

        public readonly ConcurrentDictionary<string, DriverEntityValue?> Values = new ConcurrentDictionary<string, DriverEntityValue?>();
        public readonly ConcurrentDictionary<string, Action<DriverEntityValue?>> Actions = new ConcurrentDictionary<string, Action<DriverEntityValue?>>();
        // Event name to its label.
        public readonly ConcurrentDictionary<string, string> Events = new ConcurrentDictionary<string, string>();

        // Set by the host: an event was raised, the definition (actions, events) changed.
        public Action<string> EventRaised;
        public Action DefinitionChanged;
    }
}
