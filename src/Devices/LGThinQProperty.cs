/*
 * Describes one typed value from an appliance profile: where it lives (resource, optional
 * selector, name), its value type, access flags, allowed values and numeric range. Its derived
 * properties give a stable id, classify the value type and split a unit suffix off the name, which
 * LGThinQPart.value uses for its fallback lookup.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    public class LGThinQProperty
    {
        /// <summary>
        /// Setters are internal, so only code in this assembly, such as LGThinQPart, fills these
        /// fields.
        /// </summary>
        public string resource { get; internal set; } = string.Empty;
        public string name { get; internal set; } = string.Empty;
        public string selectorKey { get; internal set; }
        public string selectorValue { get; internal set; }
        public string type { get; internal set; } = string.Empty;
        public string unit { get; internal set; } = string.Empty;
        public bool readable { get; internal set; }
        public bool writable { get; internal set; }
        public List<JToken> readValues { get; internal set; } = new List<JToken>();
        public List<JToken> writeValues { get; internal set; } = new List<JToken>();
        /// <summary>
        /// Null unless the profile gives a check range object; each bound stays null if missing or
        /// not numeric.
        /// </summary>
        public double? min { get; internal set; }
        public double? max { get; internal set; }
        public double? step { get; internal set; }

        public string id
        {
            get
            {
                // The selector value keeps properties that are selected by unit or sub-mode apart,
                // for example resource/C/name versus resource/F/name.
                if (selectorKey != null)
                {
                    return resource + "/" + selectorValue + "/" + name;
                }

                return resource + "/" + name;
            }
        }

        public bool isEnum
        {
            get { return type == "Enum"; }
        }

        public bool isRange
        {
            // Both spellings mark numeric ranges, which visible filters by unit.
            get { return type == "Range" || type == "Min/Max"; }
        }

        public bool isBoolean
        {
            get { return type == "Boolean"; }
        }

        public string temperatureUnit
        {
            get
            {
                if (selectorKey == "temperatureUnit")
                {
                    // A selector by unit gives the uppercased selector value, or "" when that
                    // value is null.
                    return (selectorValue ?? string.Empty).ToUpperInvariant();
                }

                // A trailing C or F counts as a unit only after a lowercase letter: targetC gives
                // "C", while AC gives null.
                if (name.Length > 1 && (name.EndsWith("C") || name.EndsWith("F"))
                    && char.IsLower(name[name.Length - 2]))
                {
                    return name.Substring(name.Length - 1);
                }

                return null;
            }
        }

        public string baseName
        {
            get
            {
                // Strips one character only in the suffix case. For example, targetC becomes
                // target, while a property selected by unit keeps its full name.
                return (temperatureUnit != null && selectorKey != "temperatureUnit")
                    ? name.Substring(0, name.Length - 1)
                    : name;
            }
        }

        /// <summary>
        /// Seconds one unit of a remaining-time value stands for: timer Remain_Time_Hour 3600,
        /// _Minute 60, _Second 1; 0 for any other property.
        /// </summary>
        public int timer
        {
            get
            {
                if (resource != "timer") return 0;
                return name == "Remain_Time_Hour" ? 3600 : name == "Remain_Time_Minute" ? 60 : name == "Remain_Time_Second" ? 1 : 0;
            }
        }

        /// <summary>A read-only flag whose name holds "door"; true means the door is open.</summary>
        public bool door
        {
            get { return isBoolean && readable && !writable && name.IndexOf("door", System.StringComparison.OrdinalIgnoreCase) >= 0; }
        }

        /// <summary>A read-only flag whose name holds "remote"; true means a cycle may be started
        /// and controlled from afar.</summary>
        public bool cycle
        {
            get { return isBoolean && readable && !writable && name.IndexOf("remote", System.StringComparison.OrdinalIgnoreCase) >= 0; }
        }

        public override string ToString()
        {
            return id + " " + type + " " + (readable ? "R" : string.Empty) + (writable ? "W" : string.Empty);
        }
    }
}
