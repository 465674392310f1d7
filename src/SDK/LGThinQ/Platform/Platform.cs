/*
 * Signs a controller into the appliance cloud account and turns each appliance the client reports
 * into a paired device. The constructor builds the configuration form and wires the client
 * callbacks. ApplyConfigurationItems then logs in, and when the client name, country or
 * temperature scale change it relinks in the background through linkPlatform. The client calls
 * back into onDeviceAdded, onDeviceUpdated, onDeviceAlert and onSave. Paired appliances are kept
 * in a locked dictionary so alerts can reach them by ID, and Dispose raises a flag that the
 * background link checks before and after its blocking call.
 */
using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using ConfigItemError = Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors;
using CrestronDataDrivenController = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController;
using CrestronDelegateController = Crestron.DeviceDrivers.SDK.EntityModel.DelegateDataDrivenConfigurationController;

using SOLNOTEC;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;
using SOLNOTEC.Support;
using SOLNOTEC.Devices;

namespace SOLNOTEC.SDK.LGThinQ.Platform
{
    public class Platform : CPLLCSDKPlatform
    {
        #region Fields

        /// <summary>
        /// True once a login succeeded and a link was started. It is cleared when the login fails
        /// or the cloud refuses the account, so the next apply tries again.
        /// </summary>
        private bool isLinked = false;
        /// <summary>
        /// Volatile because linkPlatform reads it in the background while Dispose may set it.
        /// </summary>
        private volatile bool isDisposed = false;
        /// <summary>
        /// Holds only appliance-type devices, keyed by device ID. Every access goes through lock,
        /// so pairing and alert lookups do not race.
        /// </summary>
        private readonly Dictionary<string, CPLLCSDKPairedAppliance> appliances = new Dictionary<string, CPLLCSDKPairedAppliance>();
        private readonly CPLLCLGThinQ client = new CPLLCLGThinQ();

        /// <summary>
        /// Name of the single configuration step. ApplyConfigurationItems treats a step update as a
        /// login trigger only for this step.
        /// </summary>
        private const string stepAccount = "Sub Step - 1";
        private const string errorsKey = "ClientErrors";

        #endregion

        #region Constructor (+Setup)

        public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base(args, resources, platformDevice, DriverSettings.platform_LGThinQ, DriverSettings.moduleName)
        {
            // Setup exceptions are reported through onException instead of escaping, so the driver
            // object is still created.
            try
            {
                setupPlatform();
                setupSOLNOTEC();
            }
            catch (Exception ex)
            {
                onException("constructor", ex);
            }
        }

        /// <summary>
        /// Choices shown in the country list, with the first entry as the default. getCountryCode
        /// reads the code from the brackets at the end of the chosen entry.
        /// </summary>
        private static readonly string[]? countries = new string[] { "Sub Step - 1", "Sub Step - 2", "Sub Step - 3", "Sub Step - 4", "Sub Step - 5", "Sub Step - 6", "Sub Step - 7", "Sub Step - 8", "Sub Step - 9", "Sub Step - 10", "Sub Step - 11", "Sub Step - 12", "Sub Step - 13", "Sub Step - 14", "Sub Step - 15", "Sub Step - 16", "Sub Step - 17", "Sub Step - 18", "Sub Step - 19", "Sub Step - 20", "Sub Step - 21", "Sub Step - 22", "Sub Step - 23", "Sub Step - 24", "Sub Step - 25", "Sub Step - 26", "Sub Step - 27", "Sub Step - 28", "Sub Step - 29", "Sub Step - 30", "Sub Step - 31", "Sub Step - 32", "Sub Step - 33", "Sub Step - 34", "Sub Step - 35", "Sub Step - 36", "Sub Step - 37", "Sub Step - 38", "Sub Step - 39", "Sub Step - 40", "Sub Step - 41", "Sub Step - 42", "Sub Step - 43", "Sub Step - 44", "Sub Step - 45", "Sub Step - 46" };
        private static readonly SOLNOTECBaseDevice platformDevice = new SOLNOTECBaseDevice() { Name = "LG ThinQ Platform", URL = "https://developer.lgthinq.com/" };

        /// <summary>
        /// The flag is set before the client is disposed, so a background link stops at its next
        /// isDisposed check instead of using the disposed client.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke(": Disposing...");

            isDisposed = true;

            client.Dispose();

            base.Dispose();
        }

        protected override void handleDebug()
        {
            onConsole?.Invoke(": Calling base...");

            base.handleDebug();

            // The client gets the console again after the base handler runs, so its logging
            // follows the current debug setting.
            client.setConsole(onConsole);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the form in this order: step, link, required live client name, country list,
        /// temperature scale, native fans, then a hidden saved token that starts empty. Errors for
        /// the client name are gathered under errorsKey.
        /// </summary>
        private void setupPlatform()
        {
            onConsole?.Invoke(": Adding Platform Details...");

            addConfigStepIO(new CPLLCIO(di: getDI(), co: getCO()));

            if (isTestMode()) configHelper().onConsole = toConsole;

            configHelper().onException = onException;

            configHelper().addStep(stepAccount);

            configHelper().addLM(platformDevice.URL);

            configHelper().addString(DriverProperties.clientName, label: "Client Name", hint: string.Empty, value: string.Empty, required: true, live: true);

            configHelper().addList(DriverProperties.countryListing, label: "Country", hint: string.Empty, value: countries[0], countries, required: true);

            configHelper().addTempScale(required: true);

            configHelper().addNativeFans();

            configHelper().addSaved<string>(DriverProperties.userToken, string.Empty);

            configHelper().errorsOn(key: errorsKey, new[] { DriverProperties.clientName });

            CPLLCIO.fillIn(configHelper().Args.Definition.Items);

            // Routes applies to ApplyConfigurationItems. It is created after all items are defined
            // and is handed back to the helper, because onSave needs it to store the token.
            ConfigurationController = new CrestronDelegateController(configHelper().Args,
                ApplyConfigurationItems,
                null,
                null);

            configHelper().ConfigurationController = ConfigurationController;
        }

        private void setupSOLNOTEC()
        {
            onConsole?.Invoke(": Adding SOLNOTEC...");

            // The host addresses keep the client's defaults unless the executing assembly supplies
            // these parameters.
            FillIns fillIns = new FillIns(System.Reflection.Assembly.GetExecutingAssembly(), DriverSettings.moduleName);

            client.host = fillIns.getParameter(Constants.property_host, client.host);
            client.mqttHost = fillIns.getParameter(Constants.property_mqttHost, client.mqttHost);

            // The client reports all events through these delegates, so they are set here in the
            // constructor, before ApplyConfigurationItems can start a link.
            client.onException = onException;
            client.onError = onError;

            client.onAdd = onDeviceAdded;
            client.onUpdate = onDeviceUpdated;
            client.onAlert = onDeviceAlert;
            client.onSave = onSave;
            client.onRemove = onDeviceRemoved;
            client.onInvalidToken = onInvalidToken;

            client.setConsole(onConsole);
        }

        /// <summary>
        /// Takes the text between the last '(' and the last ')' of the selected country. Example:
        /// "Canada (CA)" gives "CA". An entry with no brackets, with ')' before '(', or with an
        /// empty "()" falls back to "US".
        /// </summary>
        private string getCountryCode()
        {
            string option = configHelper().getString(DriverProperties.countryListing) ?? string.Empty;

            int iOpen = option.LastIndexOf('(');
            int iClose = option.LastIndexOf(')');

            return iOpen < 0 || iClose <= iOpen + 1 ? "US" : option.Substring(iOpen + 1, iClose - iOpen - 1);
        }

        /// <summary>
        /// Called by the client when it has a token to keep. A null token is stored as empty, and
        /// the stored token is passed to Link on the next link. Failures are reported, not thrown.
        /// </summary>
        private void onSave(string saveToken)
        {
            onConsole?.Invoke(": Passing in the user token to FWK");

            try
            {
                configHelper().storeSaved<string>(DriverProperties.userToken, saveToken ?? string.Empty, ConfigurationController);
            }
            catch (Exception ex)
            {
                onException(nameof(onSave), ex);
            }
        }

        #endregion

        #region Mandatory - ApplyConfigurationItems

        protected override ConfigItemError? ApplyConfigurationItems(CrestronDataDrivenController.ApplyConfigurationAction action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?>? values)
        {
            onConsole?.Invoke($"{DriverSettings.platform_LGThinQ}: ApplyConfigurationItems - { action }, { stepId}");

            try
            {
                // The info step carries nothing to apply, so it returns before validation or
                // login.
                if (stepId == DriverSettings.step_Info) return null;

                base.ApplyConfigurationItems(action, stepId, values);

                // Because && binds tighter than ||, this fires for any UpdateItem, or for
                // UpdateStep only on the account step. In both cases the form must have no errors.
                if ((action == CrestronDataDrivenController.ApplyConfigurationAction.UpdateItem ||
                     action == CrestronDataDrivenController.ApplyConfigurationAction.UpdateStep &&
                     stepId == stepAccount) &&
                    configErrors().Count == 0)
                {
                    string name = (configHelper().getString(DriverProperties.clientName) ?? string.Empty).Trim();
                    string code = getCountryCode();
                    bool celsius = (tempScale == Temperature.C);

                    // Example: name "Home", code "US" and Celsius give "Home-US-True". Changing
                    // any part gives a new key and forces a new login and link. Reapplying the
                    // same values while linked does nothing.
                    string key = $"{name}-{code}-{celsius}";

                    if (!isLinked || key != linkedKey)
                    {
                        if (tryLogin(name))
                        {
                            isLinked = true;

                            // isLinked is set before the background link starts, so a repeat apply
                            // with the same key is skipped. linkPlatform clears it again if the
                            // cloud refuses or the link throws.
                            linkInBackground(key, () => linkPlatform(name, code, celsius));
                        }
                        else isLinked = false;
                    }
                }
            }
            catch (Exception ex)
            {
                onException(nameof(ApplyConfigurationItems), ex);
            }

            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// checkLogin has three results. False means the login was rejected, so invalidToken runs
        /// and linking is skipped. Null is logged as an existing client but still counts as
        /// success. True succeeds.
        /// </summary>
        private bool tryLogin(string name)
        {
            onConsole?.Invoke(": Creating client...");

            bool? success = client.checkLogin(name, getCountryCode());

            if (success == false)
            {
                invalidToken();

                return false;
            }

            if (success == null) onError(": Client already exists");

            return true;
        }

        #endregion

        #region Platform Linking

        /// <summary>
        /// The saved token, empty when none was stored, is passed to Link, which may store a new
        /// one through onSave. isDisposed is checked again after Link because disposal can happen
        /// while it runs. onEnd runs whether or not the account was refused.
        /// </summary>
        private void linkPlatform(string name, string code, bool celsius)
        {
            onConsole?.Invoke(": LinkedProcess - Building platform...");

            try
            {
                if (isDisposed) return;

                client.celsius = celsius;

                client.Link(name, code, configHelper().getSaved<string>(DriverProperties.userToken, string.Empty) ?? string.Empty);

                if (isDisposed) return;

                if (client.wasRefused)
                {
                    onError("Username/Password incorrect, or missing official account!");

                    // Clearing isLinked lets the next apply retry even when the key is unchanged.
                    isLinked = false;
                }

                onEnd();
            }
            catch (Exception ex)
            {
                onException(nameof(linkPlatform), ex);

                // As after a refusal, the next apply retries even when the key is unchanged.
                isLinked = false;
            }
        }

        #endregion

        #region Client -> Driver

        private void onDeviceAdded(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($": Adding: ID {device.ID}, Name {device.Name}");

            try
            {
                // Devices for which filterPairedDevice returns true are skipped, as are types
                // createExtension does not know. onEnd is called here only while isLinked holds.
                if (filterPairedDevice(device)) return;

                IPlatformExtension? extension = createExtension(device);

                if (extension is null) return;

                establishPairedDevice(extension, device, extension.UxCategory);

                if (isLinked) onEnd();
            }
            catch (Exception ex)
            {
                onException(nameof(onDeviceAdded), ex);
            }
        }

        /// <summary>
        /// Picks the paired wrapper by device type. Only appliances are recorded in the dictionary,
        /// so only they can receive alerts, and a later device with the same ID replaces the
        /// earlier entry. Unknown types return null and are not paired.
        /// </summary>
        private IPlatformExtension? createExtension(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($": Creating extension for: { device.ID }");

            switch (device)
            {
                case LGThinQAppliance appliance:

                    CPLLCSDKPairedAppliance paired = new CPLLCSDKPairedAppliance(this, appliance, isTestMode(), null);

                    lock (appliances) appliances[appliance.ID] = paired;

                    return paired;

                case LGThinQAC ac: return new CPLLCSDKPairedHVAC(this, ac, isTestMode());

                case LGThinQFan fan: return new CPLLCSDKPairedFan(this, fan, isTestMode());

                case LGThinQLight light: return new CPLLCSDKPairedLight(this, light, isTestMode(), null);

                default: return null;
            }
        }

        protected override IPlatformExtension? pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($": Sync: ID {device.ID}");

            // Re-pairing builds a fresh extension from the current device rather than reusing old,
            // which also refreshes the appliance's dictionary entry.
            return createExtension(device);
        }

        private void onDeviceUpdated(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($": Update: ID {device.ID}");

            try
            {
                onUpdate(device);
            }
            catch (Exception ex)
            {
                onException(nameof(onDeviceUpdated), ex);
            }
        }

        private void onDeviceAlert(SOLNOTECBaseDevice device, string detail)
        {
            onConsole?.Invoke($": Alert: { device.ID } { detail }");

            try
            {
                CPLLCSDKPairedAppliance? paired;

                // Alerts for IDs not in the dictionary, such as air conditioners, fans and lights,
                // are dropped. Only the lookup is locked; the alert itself runs outside the lock
                // and its result is not used.
                lock (appliances) appliances.TryGetValue(device.ID, out paired);

                paired?.alert(detail);
            }
            catch (Exception ex)
            {
                onException(nameof(onDeviceAlert), ex);
            }
        }

        private void onDeviceRemoved(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($": Remove: Name { device.Name } no longer found");
        }

        private void onInvalidToken()
        {
            onConsole?.Invoke("Username/Password incorrect, or missing official account!");
        }

        #endregion
    }
}
