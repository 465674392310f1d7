// Stand-in for Crestron.DeviceDrivers.SDK's DriverImplementationResources (the Crestron host SDK is
// not here): what the host hands a driver it constructs. It holds the paired devices the host shows,
// the host's notice that the driver's devices changed, the host's debug switch and its re-pair.
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverImplementationResources
    {
        private readonly List<DriverEntity> paired = new List<DriverEntity>();
        private bool debug;

        // Set by the host: the driver tells it that its devices changed.
        public Action Changed;
        // Set by the driver: the host's debug switch moved, or the host asks to pair the devices again.
        public Action DebugChanged;
        public Action RePairRequested;

        public bool Debug
        {
            get { return debug; }
            set { debug = value; DebugChanged?.Invoke(); }
        }

        public List<DriverEntity> PairedDevices
        {
            get { lock (paired) return paired.ToList(); }
        }

        public void RePair()
        {
            RePairRequested?.Invoke();
        }

        // The driver's calls: a paired device is shown, in place of one with the same Id, or dropped.
        public void Pair(DriverEntity entity)
        {
            lock (paired)
            {
                paired.RemoveAll(e => e.Id == entity.Id);
                paired.Add(entity);
            }
        }

        public void Unpair(DriverEntity entity)
        {
            lock (paired) paired.Remove(entity);
        }
    }
}
