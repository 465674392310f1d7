/*
 * A test Hub starts a CloudServer with push off and points a CPLLCLGThinQ driver at its URL. By
 * default it links the driver with the cloud's token and region "US". The last string the driver
 * hands to onSave is kept in saved, so a test can link again with it. Shows replaces the driver's
 * onUpdate for one act and puts it back to null afterwards. Dispose tears down the driver before
 * the cloud.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LGThinQCloud;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace Tests.Devices
{
    // A cloud stand-in without the push and a driver linked to it.
    sealed class Hub : IDisposable
    {
        public readonly CloudServer cloud = new CloudServer(push: false);
        public readonly CPLLCLGThinQ hub;
        public string saved;

        /// <summary>
        /// With link false the driver is built but not linked, so a test can attach its own
        /// handlers before calling Link.
        /// </summary>
        public Hub(bool celsius = true, bool link = true)
        {
            cloud.Start();
            hub = new CPLLCLGThinQ { host = cloud.Url, celsius = celsius, onSave = s => saved = s };
            if (link) Assert.True(hub.Link(cloud.Token, "US"));
        }

        /// <summary>
        /// The cast throws if the ID maps to a device of another type, and the lookup throws if the
        /// ID is absent.
        /// </summary>
        public T Device<T>(string id) where T : SOLNOTECBaseDevice => (T)hub.Devices[id];

        // Runs act, then waits until each device, on an onUpdate of its own, shows what its test says.
        public void Shows(Action act, params (SOLNOTECBaseDevice device, Func<bool> shown)[] wants)
        {
            // Guarded by the lock below, because updates may arrive on the driver's own threads
            // while act is still running.
            HashSet<SOLNOTECBaseDevice> met = new HashSet<SOLNOTECBaseDevice>();
            using ManualResetEventSlim done = new ManualResetEventSlim();
            hub.onUpdate = d =>
            {
                // A device's predicate is checked again on each of its updates, and the HashSet
                // counts it once, so done is set only when every wanted device has matched at
                // least once.
                lock (met) { if (wants.Any(w => w.device == d && w.shown())) met.Add(d); if (met.Count == wants.Length) done.Set(); }
            };
            act();
            // After a 10-second timeout, the message lists the IDs of devices that never matched.
            Assert.True(done.Wait(10000), "not shown: " + string.Join(", ", wants.Where(w => !met.Contains(w.device)).Select(w => w.device.ID)));
            hub.onUpdate = null;
        }

        public void Dispose()
        {
            hub.Dispose();
            cloud.Dispose();
        }
    }
}
