/*
 * Maps an air conditioner part from the cloud service onto the plugin's air-conditioner base. The
 * constructor picks the properties as LGThinQFan does: power is the writable property that offers
 * POWER_ON, the mode the first other writable Enum, and among the part's visible properties the set
 * point is the first writable range and the room temperature the first read-only range. derive
 * fills the values; the setters write through hub.
 */
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
	public class LGThinQAC : SOLNOTECHVACDevice, ILGThinQ
	{
		// The hub sends this air conditioner's commands back through this reference.
		internal CPLLCLGThinQ hub;
		private readonly LGThinQProperty power;
		private readonly LGThinQProperty modeProperty;
		private readonly LGThinQProperty target;
		private readonly LGThinQProperty room;
		// Mode label to wire value; the first of two equal labels wins.
		private readonly Dictionary<string, JToken> choices = new Dictionary<string, JToken>();

		public string deviceId { get; }
		public string deviceType { get; }
		public LGThinQPart part { get; }

		public LGThinQAC(string deviceId, string deviceType, LGThinQPart part, bool celsius)
		{
			this.deviceId = deviceId;
			this.deviceType = deviceType;
			this.part = part;
			// Numbered as LGThinQAppliance: "d1" with part suffix "2" gets "d1:2".
			ID = part.suffix.Length > 0 ? deviceId + ":" + part.suffix : deviceId;
			Manufacturer = "LG";
			isCelsius = celsius;

			power = part.properties.FirstOrDefault(property => property.writable && property.writeValues.Any(value => value.ToString() == "POWER_ON"));
			modeProperty = part.properties.FirstOrDefault(property => property.writable && property.isEnum && !object.ReferenceEquals(property, power));
			List<LGThinQProperty> visible = part.visible(celsius);
			target = visible.FirstOrDefault(property => property.isRange && property.writable);
			room = visible.FirstOrDefault(property => property.isRange && !property.writable);

			if (modeProperty != null)
			{
				foreach (JToken value in modeProperty.writeValues)
				{
					string name = LGThinQValues.text(value);
					if (name.Length > 0 && !choices.ContainsKey(name)) choices[name] = value;
				}
				modes = choices.Keys.ToList();
			}
			if (target != null)
			{
				setPointMin = target.min ?? 0;
				setPointMax = target.max ?? 0;
				setPointStep = target.step ?? 1;
			}
		}

		public List<string> derive(JToken state, bool online)
		{
			onConsole?.Invoke($"Derive state for '{Name}': online {online}.");
			isAvailable = online;
			// Offline, the other values keep what they were.
			if (!online)
			{
				return new List<string>();
			}

			isOn = power != null && LGThinQPart.value(state, power)?.ToString() == "POWER_ON";
			if (modeProperty != null)
			{
				mode = LGThinQValues.text(LGThinQPart.value(state, modeProperty));
			}
			// A missing number keeps the last one.
			double? point = target == null ? null : LGThinQValues.number(LGThinQPart.value(state, target));
			if (point != null) setPoint = point.Value;
			double? current = room == null ? null : LGThinQValues.number(LGThinQPart.value(state, room));
			if (current != null) temperature = current.Value;
			return new List<string>();
		}

		public override void setPower(bool on)
		{
			onConsole?.Invoke(string.Format("Set '{0}' power {1}.", Name, on));
			if (power != null)
			{
				hub?.control(this, part.payload(power, on ? "POWER_ON" : "POWER_OFF"));
			}
		}

		public override void setMode(string choice)
		{
			onConsole?.Invoke(string.Format("Set '{0}' mode {1}.", Name, choice));
			// Only a label the mode offers is sent.
			if (modeProperty != null && choices.TryGetValue(choice ?? string.Empty, out JToken value))
			{
				hub?.control(this, part.payload(modeProperty, value));
			}
		}

		public override void setSetPoint(double value)
		{
			onConsole?.Invoke(string.Format("Set '{0}' set point {1}.", Name, value));
			if (target != null)
			{
				hub?.control(this, part.payload(target, LGThinQAppliance.quantize(target, value)));
			}
		}

		public override string ToString()
		{
			return $"{Name} [{ID}] {(isAvailable ? "online" : "offline")} {(isOn ? "on" : "off")} {mode} set {setPoint} room {temperature}";
		}
	}
}
