/*
 * Maps a fan part from the cloud service onto the plugin's fan control. The constructor picks the
 * power property and either a hood speed range or a fan's list of named positions, and it sets the
 * top speed to match. derive turns each state into isOn, a speed level and the move state, and
 * remembers the last level used. Turning on, turning off and speed changes write through hub. Hood
 * speed writes go through environment, which resends the current fan status along with the new
 * speed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
	// One ceiling fan or one fan under a range hood, shown through the plugin's
	// fan control. It holds its own setup and state; the hub only passes
	// pushes and poll results to derive.
	public class LGThinQFan : SOLNOTECFanDevice, ILGThinQ
	{
        // The hub sends this fan's commands back through this reference.
		internal CPLLCLGThinQ hub;

		/// <summary>
		/// This is the first writable property that offers POWER_ON. If it is null, no power writes
		/// are sent.
		/// </summary>
		private LGThinQProperty power;
		private LGThinQProperty speedRange;	// hood: a power range from 1 to the top speed
		private LGThinQProperty speedMode;	// fan: positions named in terms
		/// <summary>
		/// environment resends this value with each hood speed write.
		/// </summary>
		private LGThinQProperty speedReply;
		private List<string> placed = new List<string>();	// the term for each position
		/// <summary>
		/// Starts at 1, so the first turn on goes to the lowest speed.
		/// </summary>
		private long last = 1;	// the speed to return to on turn on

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
		public LGThinQFan(string deviceId, string deviceType, LGThinQPart part)
		{
			this.setDeviceId(deviceId);
			this.setDeviceType(deviceType);
			this.setPart(part);
			ID = deviceId;
			Manufacturer = "LG";
			Model = deviceType == "hood" ? "Range hood fan" : "Ceiling fan";
			hasSetSpeed = true;
			speed.min = 1;
			speed.step = 1;

			// Speed comes from the hood's range when one is present; otherwise it comes from the
			// fan's named positions.
			power = part.properties.FirstOrDefault(property => property.writable && property.writeValues.Any(value => value.ToString() == "POWER_ON"));
			speedRange = part.find("fan", "airState.windStrength");
			speedMode = part.find("fan", "wind");
			speedReply = part.find("fanStatus", "windStrength");
			if (speedRange != null)
			{
                // The hood switches itself on at the first notch, so a request
                // to change the speed is itself the power command.
				speed.max = Math.Max(1, speedRange.max ?? 1);
			}
			else if (speedMode != null)
			{
                // The fan's setting is one of its named positions, never a
                // number.
				placed = (speedMode.writeValues.Count > 0 ? speedMode.writeValues : speedMode.readValues)
					.Select(value => value.ToString()).Where(value => value.Length > 0).ToList();
				// Level n is position n − 1. For example, three positions give levels 1 to 3.
				speed.max = Math.Max(1, placed.Count);
			}
		}

		public List<string> derive(JToken state, bool online)
		{
			onConsole?.Invoke($"Derive state for '{Name}': online {online}.");
			isAvailable = online;
			if (!online)
			{
				return new List<string>();
			}

			string mode = power == null ? null : (string)LGThinQPart.value(state, power);
			long level = 0;
			if (speedRange != null)
			{
				level = (long)(LGThinQValues.number(LGThinQPart.value(state, speedRange)) ?? 0);
			}
			else if (speedMode != null)
			{
				string wind = (string)LGThinQPart.value(state, speedMode);
				// An unknown or missing position makes IndexOf return −1, which gives level 0.
				level = placed.IndexOf(wind ?? string.Empty) + 1;
			}

			// A hood is on only when its level is above 0 and its power value is not POWER_OFF. A
			// fan is on when it has any power value other than POWER_OFF, or when it is at a known
			// position.
			isOn = !(mode == "POWER_OFF") && ((speedRange != null) ? (level > 0) : (mode != null || level > 0));
			if (isOn && level > 0)
			{
                // Remember it, so that turning the fan on again gets back to
                // the last setting used.
				last = level;
			}

			// When the fan is on at an unknown level, it still shows speed 1.
			speed.value = isOn ? Math.Max(1, level) : 0;
			// On maps to closed and off maps to open, which matches setClose turning the fan on
			// and setOpen turning it off.
			this.state = (isOn ? SOLNOTECMoveState.closed : SOLNOTECMoveState.open);
			return new List<string>();
		}

		public override void setClose()
		{
			onConsole?.Invoke("Request for '" + Name + "': turn on.");
			setFanSpeed(last);
		}

		public override void setOpen()
		{
			onConsole?.Invoke("Request for '" + Name + "': turn off.");
			isOn = false;
			speed.value = 0;
			if (speedRange != null)
			{
				// A hood whose range reaches 0, or has no minimum, turns off by writing speed 0.
				// Otherwise it falls through to POWER_OFF.
				if ((speedRange.min ?? 0) <= 0)
				{
					hub?.control(this, environment(0L));
					return;
				}
			}
			if (power != null)
			{
				hub?.control(this, part.payload(power, "POWER_OFF"));
			}
		}

		public override void setFanSpeed(long value)
		{
			onConsole?.Invoke(string.Format("Set '{0}' speed to {1}.", Name, value));
			// Speeds of zero or less are treated as a turn off.
			if (value <= 0)
			{
				setOpen();
				return;
			}

			// The request is capped at the top speed, so asking for 5 on a three-position fan
			// sends 3. Local state changes before any write is sent.
			long level = Math.Min(value, (long)speed.max);
			// This records whether the fan was already on, so POWER_ON is sent only when it was
			// off.
			bool wasOn = isOn;
			last = level;
			isOn = true;
			speed.value = level;
			if (speedRange != null)
			{
				hub?.control(this, environment(level));
				return;
			}
			if (!wasOn && power != null)
			{
				hub?.control(this, part.payload(power, "POWER_ON"));
			}
			// Positions are 1-based, so level n writes placed[n − 1].
			if (speedMode != null && level <= placed.Count)
			{
				hub?.control(this, part.payload(speedMode, placed[(int)level - 1]));
			}
		}

		// Builds the hood's speed write, carrying along the current fan status.
		private JObject environment(long speed)
		{
			onConsole?.Invoke(string.Format("Building control for '{0}' at speed {1}.", Name, speed));
			List<KeyValuePair<LGThinQProperty, JToken>> list = new List<KeyValuePair<LGThinQProperty, JToken>>
			{
				new KeyValuePair<LGThinQProperty, JToken>(speedRange, speed)
			};
			// The current fan status is read from the hub's stored state. If it is missing or
			// null, only the speed is sent.
			JToken mode = ((speedReply != null) ? LGThinQPart.value(hub?.deviceState(this), speedReply) : null);
			if (mode != null && mode.Type != JTokenType.Null)
			{
				list.Add(new KeyValuePair<LGThinQProperty, JToken>(speedReply, mode));
			}
			return part.payload(list.ToArray());
		}

		public override string ToString()
		{
			return $"{Name} [{Model} {ID}] {(isAvailable ? "online" : "offline")} {(isOn ? "on" : "off")} speed {speed.value} of {speed.max}";
		}
	}
}
