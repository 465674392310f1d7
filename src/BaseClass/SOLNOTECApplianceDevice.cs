/*
 * Holds one appliance's state as plain fields: its type and unit, the has flags for what it
 * offers, canStart and canControl, the current status with its text, countdown and lists, and the
 * settings, commands and modes it takes. A subclass for a given make fills these and overrides the
 * empty setters to send changes.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass {
    // SOLNOTECApplianceDevice holds an appliance's status, timer, door, settings, commands and modes.
    // The setters do nothing here; an appliance of a given make sends them.
    public class SOLNOTECApplianceDevice : SOLNOTECBaseDevice {
        public string applianceType;
        public bool isCelsius;

        public bool hasStart;
        public bool hasStop;
        public bool hasStage;
        public bool hasTimer;
        public bool hasDoor;
        public bool hasCycle;

        public bool canStart;
        public bool canControl;
        public bool isDoorOpen;
        public string cycle;

        public SOLNOTECApplianceStatus status;
        public string statusText;
        public long secondsRemaining;
        /// <summary>
        /// The lists start empty rather than null, so a new instance can be enumerated before
        /// anything fills them.
        /// </summary>
        public List<string> details = new List<string>();
        public List<string> alerts = new List<string>();
        /// <summary>
        /// Until a time is assigned these hold DateTime's default, the minimum value.
        /// </summary>
        public DateTime lastSeen;
        public string lastAlert;
        public DateTime lastAlertTime;

        public List<SOLNOTECApplianceSetting> settings = new List<SOLNOTECApplianceSetting>();
        public List<SOLNOTECApplianceCommand> commands = new List<SOLNOTECApplianceCommand>();
        public List<SOLNOTECApplianceMode> modes = new List<SOLNOTECApplianceMode>();

        public virtual void setStart() {
        }

        public virtual void setStop() {
        }

        public virtual void setCommand(string id) {
        }

        public virtual void setSetting(string id, bool on) {
        }

        public virtual void setSettingValue(string id, double value) {
        }

        public virtual void setMode(string id, string choice) {
        }
    }
}
