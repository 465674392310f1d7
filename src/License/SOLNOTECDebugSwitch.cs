using System;
using System.Reflection;
using Crestron.SimplSharp;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.License {
    // SOLNOTECDebugSwitch turns a driver's debug switch on and off. The switch is
    // on when asked for at start, while a debug file flag exists, or while alsoOn
    // answers true. It owns the driver's logger, prints a line to the console on
    // every change, and stops all of it on dispose.
    public class SOLNOTECDebugSwitch : IDisposable {
        #region Fields

        public Action<bool> onChanged;
        public Action<string, Exception> onException;
        public Action<string> onConsole;

        // Also on while this answers true, polled.
        public Func<bool> alsoOn;

        private Assembly driverAssembly;
        private string module;
        private bool onAtStart;
        private SOLNOTECFileFlag driverFlag;
        private SOLNOTECFileFlag allFlag;
        private SOLNOTECPolling polling;
        private bool alsoOnState;
        private bool disposed;
        private object stateLock = new object();

        #endregion

        #region Constructors

        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart) {
            driverAssembly = assembly;
            this.module = module;
            onAtStart = atStart;
            isOn = atStart;
            if (isOn) {
                startLogger();
            }
        }

        #endregion

        #region Public methods and properties

        public SOLNOTECLogger Logger { get; private set; } = new SOLNOTECLogger();

        public bool isOn { get; private set; }

        public string driverVersion { get; private set; } = SOLNOTECTrans.Class("SOLNOTECLicenseFiles.cUnknown");

        public void Dispose() {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECDebugSwitch.Dispose"));
            disposed = true;
            polling?.Dispose();
            driverFlag?.Dispose();
            allFlag?.Dispose();
            Logger?.Stop();
        }

        public void Start() {
            string name = driverAssembly.GetName().Name;
            driverVersion = SOLNOTECLicenseFiles.driverVersion(driverAssembly);
            // A driver may not carry one, it still has a version.
            if (driverVersion == string.Empty) {
                driverVersion = SOLNOTECTrans.Class("SOLNOTECLicenseFiles.cUnknown");
            }
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECDebugSwitch") + name);
            if (onAtStart) {
                CrestronConsole.PrintLine(module + " " + driverVersion + SOLNOTECTrans.Class("SOLNOTECDebugSwitch.DebugOn"));
            }
            driverFlag = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug, name);
            allFlag = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug, SOLNOTECLicensePaths.cAll);
            foreach (SOLNOTECFileFlag flag in new[] { driverFlag, allFlag }) {
                flag.onException = flagException;
                flag.onChanged = flagChanged;
                flag.Start();
            }
            if (alsoOn == null) {
                return;
            }
            polling = new SOLNOTECPolling { lowPriority = false };
            polling.onException = pollingException;
            polling.onTimedout = checkAlsoOn;
            polling.Start(30);
            checkAlsoOn();
        }

        // Ask alsoOn now.
        private void checkAlsoOn() {
            if (disposed) {
                return;
            }
            bool also = false;
            try {
                also = alsoOn?.Invoke() ?? false;
            } catch (Exception e) {
                onException?.Invoke(SOLNOTECTrans.Class("SOLNOTECDebugSwitch.alsoOn"), e);
            }
            if (also == alsoOnState) {
                return;
            }
            alsoOnState = also;
            update();
        }

        public void Log(string message) {
            Logger.Log(message);
        }

        // The switch answered, compute its state; print the change, update the logger.
        private void update() {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECDebugSwitch.Check"));
            if (disposed) {
                return;
            }
            bool on;
            lock (stateLock) {
                on = onAtStart || alsoOnState || (driverFlag?.isSet ?? false) || (allFlag?.isSet ?? false);
                if (on == isOn) {
                    return;
                }
                CrestronConsole.PrintLine(module + " " + driverVersion + SOLNOTECTrans.Class("SOLNOTECDebugSwitch.Debug") + (on ? SOLNOTECTrans.Class("SOLNOTECDebugSwitch.On") : SOLNOTECTrans.Class("SOLNOTECDebugSwitch.Off")));
                isOn = on;
                if (on) {
                    startLogger();
                }
            }
            onChanged?.Invoke(on);
        }

        // Start the logger, with this driver's messages through to its console output.
        private void startLogger() {
            Logger.Start();
            if (Logger.displayMessage == null) {
                Logger.displayMessage = printMessage;
            }
        }

        // Handlers for the file flags, the polling and the logger.
        private void flagException(string message, Exception exception) {
            onException?.Invoke(message, exception);
        }
        private void flagChanged(bool isSet) {
            update();
        }
        private void pollingException(string message, Exception exception) {
            onException?.Invoke(message, exception);
        }
        private void printMessage(string message) {
            CrestronConsole.PrintLine(module + " " + message);
        }

        #endregion

    }
}
