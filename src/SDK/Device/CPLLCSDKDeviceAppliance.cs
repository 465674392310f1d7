/*
 * An appliance at the host: its status, timer, door, cycle, settings and modes as values; start,
 * stop, its commands, settings and modes as actions; its alerts as events.
 */
using System.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Start and stop are built in establishActions, values in publish and alerts in alert; all of
    /// them write to the owner's shared Values, Actions and Events by key, so a key written twice
    /// replaces its earlier entry.
    /// </summary>
    public class CPLLCSDKDeviceAppliance : CPLLCSDKDevice
    {
        private readonly SOLNOTECApplianceDevice appliance;

        public CPLLCSDKDeviceAppliance(CPLLCSDKPlatformExtension owner, SOLNOTECApplianceDevice appliance) : base(owner, appliance)
        {
            this.appliance = appliance;
        }

        /// <summary>
        /// Each action goes through the base wrapper, which logs it, runs it, calls update so the
        /// new state shows at once, and hands any exception to onException under the action's name.
        /// </summary>
        public override void establishActions()
        {
            if (appliance.hasStart) action("start", v => appliance.setStart());
            if (appliance.hasStop) action("stop", v => appliance.setStop());

            foreach (SOLNOTECApplianceCommand command in appliance.commands)
            {
                // The local id is read when the action is registered, so each lambda keeps its own
                // command's id.
                string id = command.id;
                action("command:" + id, v => appliance.setCommand(id));
            }
            foreach (SOLNOTECApplianceSetting setting in appliance.settings)
            {
                string id = setting.id;
                // A number setting reads the action's value as a number and any other setting
                // reads it as a bool, under the same key that publish writes.
                if (setting.isNumber) action("setting:" + id, v => appliance.setSettingValue(id, v.AsNumber));
                else action("setting:" + id, v => appliance.setSetting(id, v.AsBool));
            }
            foreach (SOLNOTECApplianceMode mode in appliance.modes)
            {
                string id = mode.id;
                action("mode:" + id, v => appliance.setMode(id, v.ToString()));
            }
        }

        public override void establishEvents()
        {
            // alert can raise only the names added here; any other name is only shown.
            foreach (string alert in appliance.alerts) addEvent(alert);
        }

        protected override void publish()
        {
            setLive("type", appliance.applianceType);
            setLive("status", appliance.status.ToString());
            setLive("statusText", appliance.statusText);
            // Timer, door and cycle are written only when the appliance has them; otherwise
            // publish never sets those keys.
            if (appliance.hasTimer) setLive("remaining", appliance.secondsRemaining);
            if (appliance.hasDoor) setLive("door", appliance.isDoorOpen);
            if (appliance.hasCycle) setLive("cycle", appliance.cycle);
            setLive("canStart", appliance.canStart);
            // Details become one text: two details Rinse and Eco show as "Rinse; Eco".
            setLive("details", string.Join("; ", appliance.details));
            setLive("alert", appliance.lastAlert);

            // ToList iterates a copy of the settings taken at this moment.
            foreach (SOLNOTECApplianceSetting setting in appliance.settings.ToList())
            {
                setLive("setting:" + setting.id, setting.isNumber ? setting.value : setting.isOn);
            }
            foreach (SOLNOTECApplianceMode mode in appliance.modes.ToList())
            {
                setLive("mode:" + mode.id, mode.value);
                // The choices become one text: Low and High show as "Low, High".
                setLive("choices:" + mode.id, string.Join(", ", mode.choices));
            }
        }

        /// <summary>
        /// Shows the alert, and raises its event when the appliance names it; true then.
        /// </summary>
        public bool alert(string name)
        {
            onConsole?.Invoke($": {appliance.Name} - alert {name}");

            setLive("alert", name);
            return raise(name);
        }
    }
}
