/*
 * The base of a platform driver in the host. It keeps the host's args and resources, builds the
 * configuration form through its config helper, and validates a step before the driver applies
 * it. It pairs the devices the driver brings in: each gets an extension that the host shows as a
 * paired device, kept by device ID, so a device already paired is skipped and its updates reach
 * its extension. The host's debug switch sets the console and its re-pair asks pairAgain for a
 * fresh extension of each device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

using Crestron.SimplSharp;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPlatform : IDisposable
    {
        #region Fields

        public Action<string> onConsole;
        public DataDrivenConfigurationController ConfigurationController;

        private readonly DriverImplementationResources resources;
        private readonly SOLNOTECBaseDevice platformDevice;
        private readonly string name;
        private readonly string module;
        private readonly CPLLCSDKConfigHelper helper;
        private Dictionary<string, string> errors = new Dictionary<string, string>();
        private readonly Dictionary<string, CPLLCSDKPlatformExtension> paired = new Dictionary<string, CPLLCSDKPlatformExtension>();

        #endregion

        #region Constructor

        public CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice platformDevice, string name, string module)
        {
            this.resources = resources;
            this.platformDevice = platformDevice;
            this.name = name;
            this.module = module;
            helper = new CPLLCSDKConfigHelper(args);

            onConsole = isDebugging() ? print : null;

            resources.DebugChanged = handleDebug;
            resources.RePairRequested = rePair;
        }

        #endregion

        #region Console

        private void print(string text)
        {
            CrestronConsole.PrintLine(name + text);
        }

        /// <summary>
        /// Follows the console as the debug switch sets it, so a delegate handed out once keeps up.
        /// </summary>
        public void toConsole(string text)
        {
            onConsole?.Invoke(text);
        }

        public void onException(string where, Exception e)
        {
            print($": {where} - {e.Message}");
        }

        /// <summary>
        /// Shows the error in the form's errors item and on the console.
        /// </summary>
        public void onError(string text)
        {
            print(": " + text);
            helper.showError(text);
        }

        /// <summary>
        /// The host's debug switch moved: the console is on while it is on, or in test mode.
        /// </summary>
        protected virtual void handleDebug()
        {
            onConsole = isDebugging() ? print : null;
        }

        private bool isDebugging()
        {
            return resources.Debug || isTestMode();
        }

        public bool isTestMode()
        {
            return SOLNOTECLicenseFiles.isDevelopment();
        }

        #endregion

        #region Configuration

        public CPLLCSDKConfigHelper configHelper()
        {
            return helper;
        }

        public Dictionary<string, string> configErrors()
        {
            return errors;
        }

        public Temperature tempScale
        {
            get { return Enum.TryParse(helper.getString(DriverProperties.tempScale), out Temperature t) ? t : Temperature.F; }
        }

        public string getDI()
        {
            return $"{platformDevice.Name} ({module}) {GetType().Assembly.GetName().Version}";
        }

        public string getCO()
        {
            return GetType().Assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? string.Empty;
        }

        /// <summary>
        /// The info step: the driver's information and its maker's contact.
        /// </summary>
        public void addConfigStepIO(CPLLCIO io)
        {
            helper.addStep(DriverSettings.step_Info);
            helper.addInfo("DI", "Driver", io.di);
            helper.addInfo("CO", "Contact", io.co);
        }

        /// <summary>
        /// Checks the step's required items; the driver reads the result through configErrors.
        /// </summary>
        protected virtual ConfigurationItemErrors? ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?>? values)
        {
            errors = helper.validate(stepId);
            return handleApplyConfigurationItemsReturn();
        }

        public ConfigurationItemErrors? handleApplyConfigurationItemsReturn()
        {
            return errors.Count == 0 ? null : new ConfigurationItemErrors(errors);
        }

        /// <summary>
        /// The account was refused: the items errorsOn names carry the error of this apply.
        /// </summary>
        public void invalidToken()
        {
            foreach (string key in helper.errorsFor) errors[key] = "The account refused this token";
            onError("The account refused this token");
        }

        #endregion

        #region Linking

        public string linkedKey { get; private set; }

        public void linkInBackground(string key, Action link)
        {
            linkedKey = key;
            ThreadPool.QueueUserWorkItem(delegate (object state)
            {
                try { link(); }
                catch (Exception e) { onException(nameof(linkInBackground), e); }
            });
        }

        /// <summary>
        /// Tells the host its devices changed.
        /// </summary>
        public void onEnd()
        {
            onConsole?.Invoke(": onEnd");
            resources.Changed?.Invoke();
        }

        #endregion

        #region Paired devices

        private CPLLCSDKPlatformExtension pairedOf(string id)
        {
            lock (paired) return paired.TryGetValue(id, out CPLLCSDKPlatformExtension ext) ? ext : null;
        }

        /// <summary>
        /// True when the device's ID is already paired; its pairing then gets the device object.
        /// </summary>
        public bool filterPairedDevice(SOLNOTECBaseDevice device)
        {
            if (pairedOf(device.ID) == null) return false;

            onUpdate(device);
            return true;
        }

        /// <summary>
        /// Hands the device to its pairing, which shows its values anew.
        /// </summary>
        public void onUpdate(SOLNOTECBaseDevice device)
        {
            CPLLCSDKPlatformExtension ext = pairedOf(device.ID);
            if (ext == null) return;

            ext.Device = device;
            ext.updateDevice(device);
            ext.Update();
            ext.onUpdate();
        }

        /// <summary>
        /// Shows the extension at the host as the device's pairing, in place of an earlier one.
        /// </summary>
        public void establishPairedDevice(IPlatformExtension extension, SOLNOTECBaseDevice device, string category)
        {
            onConsole?.Invoke($": Pairing {device.ID} as {category}");

            CPLLCSDKPlatformExtension ext = (CPLLCSDKPlatformExtension)extension;
            CPLLCSDKPlatformExtension old;

            ext.establish(device, category);

            lock (paired)
            {
                paired.TryGetValue(device.ID, out old);
                paired[device.ID] = ext;
            }
            if (old != null && old != ext)
            {
                resources.Unpair(old);
                old.Dispose();
            }

            ext.Link();
            ext.onInitialize();
            resources.Pair(ext);
        }

        protected virtual IPlatformExtension? pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device)
        {
            return old;
        }

        private void rePair()
        {
            List<CPLLCSDKPlatformExtension> all;
            lock (paired) all = paired.Values.ToList();

            foreach (CPLLCSDKPlatformExtension old in all)
            {
                try
                {
                    IPlatformExtension fresh = pairAgain(old, old.Device);
                    if (fresh != null) establishPairedDevice(fresh, old.Device, fresh.UxCategory);
                }
                catch (Exception e)
                {
                    onException(nameof(rePair), e);
                }
            }
            onEnd();
        }

        #endregion

        public virtual void Dispose()
        {
            resources.DebugChanged = null;
            resources.RePairRequested = null;

            List<CPLLCSDKPlatformExtension> all;
            lock (paired) { all = paired.Values.ToList(); paired.Clear(); }

            foreach (CPLLCSDKPlatformExtension ext in all)
            {
                resources.Unpair(ext);
                ext.Dispose();
            }
        }
    }
}
