/*
 * Wraps one part of a cloud-reported appliance as a plugin appliance device. The constructor sets
 * the identity and then calls describe once. describe sorts the part's visible properties into
 * start and stop flags, commands, on/off and numeric settings, and choice modes. It fills byId and
 * choicesById so that later requests can map a control id back to its property and wire value.
 * derive folds each pushed or polled state into status, timer, door, cycle, setting, mode and
 * detail values. The set methods build payloads from the part and hand them to hub.control, and
 * nothing is sent while hub is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
	public class LGThinQAppliance : SOLNOTECApplianceDevice, ILGThinQ
	{
		/// <summary>
		/// The hub sends this appliance's writes through this reference; while it is null, requests
		/// are only logged.
		/// </summary>
		internal CPLLCLGThinQ hub;
		// Maps a setting/mode id to the property that backs it.
		private readonly Dictionary<string, LGThinQProperty> byId = new Dictionary<string, LGThinQProperty>();
		// Maps a mode id to its choices, label to wire value.
		private readonly Dictionary<string, Dictionary<string, JToken>> choicesById =
			new Dictionary<string, Dictionary<string, JToken>>();
		/// <summary>
		/// The first visible property whose baseName is "operation". Start, stop, power and
		/// commands all write through it, and it is kept out of settings, modes and details.
		/// </summary>
		private LGThinQProperty master;
		/// <summary>
		/// describe and derive both pass this to part.visible, so both see the same property set.
		/// </summary>
		private bool celsius;

		private string _deviceId;
		private string _deviceType;
		private LGThinQPart _part;

		public string deviceId
		{
			get { return _deviceId; }
		}

		private void setDeviceId(string value)
		{
			_deviceId = value;
		}

		public string deviceType
		{
			get { return _deviceType; }
		}

		private void setDeviceType(string value)
		{
			_deviceType = value;
		}

		public LGThinQPart part
		{
			get { return _part; }
		}

		private void setPart(LGThinQPart value)
		{
			_part = value;
		}
		public LGThinQAppliance(string deviceId, string deviceType, LGThinQPart part, bool celsius)
		{
			this.setDeviceId(deviceId);
			this.setDeviceType(deviceType);
			this.setPart(part);
			this.celsius = celsius;
			// For example, device "d1" with part suffix "2" gets ID "d1:2". An empty suffix keeps
			// the bare device id.
			ID = part.suffix.Length > 0 ? deviceId + ":" + part.suffix : deviceId;
			Manufacturer = "LG";
			// For the "devices" type, the part's wrapper supplies the type name instead.
			applianceType = LGThinQValues.typeName(deviceType == "devices" ? part.wrapper : deviceType);
			isCelsius = celsius;

			describe();
		}

		// Builds the status, capabilities, settings, and modes that a device
		// type actually has. Runs once, when the device object is created.
		private void describe()
		{
			List<LGThinQProperty> properties = part.visible(this.celsius);
			foreach (LGThinQProperty property in properties)
			{
				byId[property.id] = property;
			}

			master = properties.FirstOrDefault(property => property.baseName == "operation");

			// A null master gives an empty list, so hasStart, hasStop, power and commands all stay
			// off. Write values are taken as their own wire strings, and empty ones are dropped.
			List<string> commands = (master == null
				? null
				: master.writeValues.Select(value => value.ToString()).Where(command => command.Length > 0).ToList()) ??
				new List<string>();
			hasStart = commands.Contains("START");
			hasStop = commands.Contains("STOP");
			// "power" is a pseudo-setting with no entry in byId, so derive and setSetting handle
			// it separately.
			if (commands.Contains("POWER_OFF") || commands.Contains("POWER_ON"))
			{
				settings.Add(new SOLNOTECApplianceSetting { id = "power", name = "Power" });
			}
			// START and STOP are also listed here if their words are not empty; commands with
			// empty words get no entry.
			foreach (string command in commands.Where(command => LGThinQValues.words(command).Length > 0))
			{
				this.commands.Add(new SOLNOTECApplianceCommand { id = command, name = LGThinQValues.words(command) });
			}

			hasStage = false;
			hasTimer = properties.Any(property => property.timer > 0);
			hasDoor = properties.Any(property => property.door);
			// hasCycle is true when some property is readable, not writable, and has "Rinse" in
			// its name in any case.
			hasCycle = properties.Any(isCycle);

			foreach (LGThinQProperty property in properties.Where(getsControl))
			{
				string label = caption(property);

				// The checks run in order: boolean, then enum with write values, then range with
				// both bounds. A property that matches none of them gets no control.
				if (property.isBoolean)
				{
					settings.Add(new SOLNOTECApplianceSetting { id = property.id, name = label });
				}
				else if (property.isEnum && property.writeValues.Count > 0)
				{
					Dictionary<string, JToken> choices = new Dictionary<string, JToken>();
					foreach (JToken value in property.writeValues)
					{
						string name = LGThinQValues.text(value);
						// When two wire values have the same label, the first one wins. Values
						// with empty labels are skipped.
						if (name.Length > 0 && !choices.ContainsKey(name))
						{
							choices[name] = value;
						}
					}
					// setMode uses this map to turn a chosen label back into its wire value.
					choicesById[property.id] = choices;

					modes.Add(new SOLNOTECApplianceMode
					{
						id = property.id,
						name = label,
						choices = choices.Keys.ToList()
					});
				}
				else if (property.isRange && property.min != null && property.max != null)
				{
					// A missing step becomes 1. Units are empty unless the property reports
					// celsius or fahrenheit.
					settings.Add(new SOLNOTECApplianceSetting
					{
						id = property.id,
						name = label,
						isNumber = true,
						min = property.min.Value,
						max = property.max.Value,
						step = property.step ?? 1,
						units = temperatureUnit(property)
					});
				}
			}

			// Notifications and errors are merged and turned into words, with empty and duplicate
			// entries removed.
			alerts = part.notifications.Concat(part.errors).Select(LGThinQValues.words)
				.Where(alert => alert.Length > 0).Distinct().ToList();
		}

		/// <summary>
		/// For the "devices" type, every property except master counts as wrapped. Otherwise only
		/// "control" properties whose name does not end in "_Wrapper" count. Each check is logged.
		/// </summary>
		private bool isWrapped(LGThinQProperty property)
		{
			onConsole?.Invoke("Wrapper check for " + property.id);
			if (object.ReferenceEquals(property, master))
			{
				return false;
			}

			return deviceType == "devices" || (property.resource == "control" && !property.name.EndsWith("_Wrapper"));
		}

		private static bool isCycle(LGThinQProperty property)
		{
			return property.readable && !property.writable && property.name.IndexOf("Rinse", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// Hides properties that are shown some other way: operationMode drives status, timer hours
		/// and information entries feed the timer, course entries are excluded, and read-only rinse
		/// properties appear as cycle.
		/// </summary>
		private static bool isHidden(LGThinQProperty property)
		{
			if (property.resource == "operation" && property.name == "operationMode")
			{
				return true;
			}
			if (property.resource == "timer" && property.name.StartsWith("information."))
			{
				return true;
			}
			if (property.name == "Remain_Time_Hour" || property.name == "Initial_Time_Hour")
			{
				return true;
			}
			if (property.resource == "course" || property.name == "Course_Name" || property.name == "standard")
			{
				return true;
			}
			return isCycle(property);
		}

		// Writable properties that get a setting or mode control.
		private bool getsControl(LGThinQProperty property)
		{
			return property.writable && !object.ReferenceEquals(property, master) && !isHidden(property) && !isWrapped(property);
		}

		/// <summary>
		/// Starts from the words of baseName. A property selected by Course_Name gets its selector
		/// value's words prefixed, and the resource's words are prefixed whenever part.properties
		/// holds a property of that resource, giving "Resource &gt; Name".
		/// </summary>
		private string caption(LGThinQProperty property)
		{
			string text = LGThinQValues.words(property.baseName);
			if (property.selectorKey == "Course_Name")
			{
				text = LGThinQValues.words(property.selectorValue) + " > " + text;
			}

			IEnumerable<LGThinQProperty> properties = part.properties;
			if (properties.Count(other => other.resource == property.resource) > 0)
			{
				text = LGThinQValues.words(property.resource) + " > " + text;
			}

			return text;
		}

		private static string temperatureUnit(LGThinQProperty property)
		{
			if (property.temperatureUnit == "C")
			{
				return "°C";
			}

			if (property.temperatureUnit == "F")
			{
				return "°F";
			}

			return string.Empty;
		}

		// Folds a pushed or polled state into this appliance.
		public List<string> derive(JToken state, bool online)
		{
			// Returns null for a null property, so a part.find that finds nothing reads as a
			// missing value.
			JToken read(LGThinQProperty property)
			{
				return property == null ? null : LGThinQPart.value(state, property);
			}

			onConsole?.Invoke($"Derive state for '{Name}': online {online}.");
			isAvailable = online;

			// When offline, only availability and status change. Every other field keeps its last
			// value.
			if (!online)
			{
				status = SOLNOTECApplianceStatus.offline;
				statusText = "LG says this appliance is offline.";
				return new List<string>();
			}

			string operation = (string)read(part.find("operation", "operationMode"));
			status = LGThinQValues.status(operation);
			statusText = operation == null ? string.Empty : LGThinQValues.words(operation);

			// Status falls back in order. operationMode comes first; if it is absent, master's
			// value is used, where "POWER_OFF" means off and any other value means online. If
			// there is neither, the status is idle.
			if (operation == null && master != null)
			{
				string raw = (string)LGThinQPart.value(state, master) ?? string.Empty;
				status = raw == "POWER_OFF" ? SOLNOTECApplianceStatus.off : SOLNOTECApplianceStatus.online;
				statusText = raw.Length > 0 ? LGThinQValues.words(raw) : string.Empty;
			}

			if (operation == null && master == null)
			{
				status = SOLNOTECApplianceStatus.idle;
				statusText = "LG has not reported an operating state.";
			}

			if (hasTimer)
			{
				// Missing parts count as 0. For example, 1 h, 25 min and 30 s give 3600 + 1500 +
				// 30 = 5130 seconds.
				double hour = LGThinQValues.number(read(part.find("timer", "Remain_Time_Hour"))) ?? 0;
				double minute = LGThinQValues.number(read(part.find("timer", "Remain_Time_Minute"))) ?? 0;
				double second = LGThinQValues.number(read(part.find("timer", "Remain_Time_Second"))) ?? 0;
				secondsRemaining = (long)(hour * 3600 + minute * 60 + second);
			}

			if (hasDoor)
			{
				// The door reads as open if any door property's value is true.
				isDoorOpen = part.properties.Where(property => property.door)
					.Any(door => LGThinQValues.flag(LGThinQPart.value(state, door)));
			}

			LGThinQProperty cyclePart = part.properties.FirstOrDefault(isCycle);
			if (cyclePart != null)
			{
				cycle = LGThinQValues.text(LGThinQPart.value(state, cyclePart));
			}

			// One property gates both canStart and canControl. If no such property exists, both
			// keep their earlier values.
			LGThinQProperty startPart = part.properties.FirstOrDefault(property => property.cycle);
			if (startPart != null)
			{
				bool startable = LGThinQValues.flag(LGThinQPart.value(state, startPart));
				canStart = startable;
				canControl = startable;
			}

			// Settings and modes both read from the same place, the part.
			foreach (SOLNOTECApplianceSetting setting in settings)
			{
				if (setting.id == "power")
				{
					// Power shows on for every status except off, including idle and online.
					setting.isOn = status != SOLNOTECApplianceStatus.off;
					continue;
				}

				if (!byId.TryGetValue(setting.id, out LGThinQProperty property))
				{
					continue;
				}

				JToken value = LGThinQPart.value(state, property);
				// A value missing from this state leaves the setting's last value in place.
				if (value == null)
				{
					continue;
				}

				if (setting.isNumber)
				{
					double? number = LGThinQValues.number(value);
					if (number != null)
					{
						setting.value = number.Value;
					}
				}
				else
				{
					setting.isOn = LGThinQValues.flag(value);
				}
			}

			foreach (SOLNOTECApplianceMode mode in modes)
			{
				if (byId.TryGetValue(mode.id, out LGThinQProperty property))
				{
					mode.value = LGThinQValues.text(LGThinQPart.value(state, property));
				}
			}

			// Every readable visible property except master is listed as "caption: text", and
			// entries with empty text are dropped.
			details = part.visible(this.celsius)
				.Where(property => property.readable && !object.ReferenceEquals(property, master))
				.Select(property => new { property, text = LGThinQValues.text(LGThinQPart.value(state, property)) })
				.Where(entry => entry.text.Length > 0)
				.Select(entry => caption(entry.property) + ": " + entry.text)
				.ToList();

			lastSeen = DateTime.Now;
			return new List<string>();
		}

		public override void setStart()
		{
			onConsole?.Invoke("Request for '" + Name + "': start cycle.");
			// Without master, the request is logged but nothing is sent.
			if (master != null)
			{
				hub?.control(this, part.payload(master, "START"));
			}
		}

		public override void setStop()
		{
			onConsole?.Invoke("Request for '" + Name + "': stop cycle.");
			if (master != null)
			{
				hub?.control(this, part.payload(master, "STOP"));
			}
		}

		public override void setCommand(string id)
		{
			onConsole?.Invoke("Request for '" + Name + "': command " + id);
			// Only ids that describe registered as commands are sent, and anything else is
			// dropped.
			if (master != null && commands.Any(command => command.id == id))
			{
				hub?.control(this, part.payload(master, id));
			}
		}

		public override void setSetting(string id, bool on)
		{
			onConsole?.Invoke(string.Format("Set '{0}' for '{1}' -> {2}.", Name, id, on));
			// The power switch is not a property; it writes through the operation one.
			if (id == "power")
			{
				if (master != null)
				{
					hub?.control(this, part.payload(master, on ? "POWER_ON" : "POWER_OFF"));
				}
				return;
			}

			if (!byId.TryGetValue(id ?? string.Empty, out LGThinQProperty property))
			{
				return;
			}

			// Numeric and mode ids are ignored here. The local isOn is set before the write, so
			// the control shows the new state until the next derive corrects it.
			if (!property.isBoolean)
			{
				return;
			}
			SOLNOTECApplianceSetting setting = settings.FirstOrDefault(setting => setting.id == id);
			if (setting != null)
			{
				setting.isOn = on;
			}

			hub?.control(this, part.payload(property, on));
		}

		public override void setSettingValue(string id, double value)
		{
			onConsole?.Invoke(string.Format("Set '{0}' for '{1}' -> {2}.", Name, id, value));
			// Only range properties accept numbers, and the value is clamped and snapped before
			// sending.
			if (!byId.TryGetValue(id ?? string.Empty, out LGThinQProperty property) || !property.isRange)
			{
				return;
			}

			hub?.control(this, part.payload(property, quantize(property, value)));
		}

		public override void setMode(string id, string choice)
		{
			onConsole?.Invoke("Request for '" + Name + "': mode " + id + " > " + choice);
			// The id must map to a property with a choice list, and the choice must match a label
			// exactly. Any miss drops the request.
			if (!byId.TryGetValue(id ?? string.Empty, out LGThinQProperty property) ||
				!choicesById.TryGetValue(property.id, out Dictionary<string, JToken> choices) ||
				!choices.TryGetValue(choice ?? string.Empty, out JToken value))
			{
				return;
			}
			hub?.control(this, part.payload(property, value));
		}

		// Clamps a number to the property's range and step; whole steps stay
		// whole numbers.
		internal static JToken quantize(LGThinQProperty property, double value)
		{
			// The value is clamped to min and max first, then snapped to min plus a whole number
			// of steps. A missing step is 1, a missing min is 0, and a step of 0 or less skips
			// snapping. For example, min 16, step 0.5 and 23.3 give 16 + round(14.6) × 0.5 = 23.5,
			// returned as a double. Step 1 and 23.6 give 24, returned as a long.
			if (property.min.HasValue)
			{
				value = Math.Max(property.min.Value, value);
			}

			if (property.max.HasValue)
			{
				value = Math.Min(property.max.Value, value);
			}

			double step = property.step ?? 1;
			if (step > 0)
			{
				double min = property.min ?? 0;
				value = min + Math.Round((value - min) / step) * step;
			}

			if (Math.Abs(step - Math.Round(step)) < 1E-09)
			{
				return (long)Math.Round(value);
			}

			return Math.Round(value, 2);
		}

		public override string ToString()
		{
			// A one-line summary for console logs.
			return $"{Name} [{applianceType} {ID}] {status} '{statusText}' remaining {secondsRemaining}s door {isDoorOpen} cycle '{cycle}' settings: {string.Join(", ", settings)} > {string.Join(", ", modes)}";
		}
	}
}
