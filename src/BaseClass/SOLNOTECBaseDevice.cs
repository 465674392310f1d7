using System;

namespace SOLNOTEC.BaseClass {
    // SOLNOTECBaseDevice holds what every device shares: its identity, availability and polling setup.
    public class SOLNOTECBaseDevice {
        public string ID;
        public string Name;
        public string URL;
        public string Manufacturer;
        public string Model;
        public string SerialNumber;
        public string Address;

        public bool isAvailable;
        public bool isInitialized;
        public bool hasPolling;
        public int pollingSeconds;
        public int pollingMin;
        public int pollingMax;

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        // Asks the device to read its state again; the base has nothing to read.
        public virtual void pollingUpdate() {
        }
    }
}
