/*
 * Splits an appliance profile into parts, and each part into typed properties, then reads and
 * writes state for one part. parts chooses the layout: for the heater type, one part per wrapper
 * key; otherwise one part per mapInfo entry that has a sub-mode location, or a single part for the
 * whole profile. Each part is filled by read(map), which turns every object with a valueType into
 * an LGThinQProperty, and by read(map, profile), which collects notification and error names. At
 * run time, state picks the part's slice of device state, value reads one property from it, and
 * payload builds a control object in the same shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    public class LGThinQPart
    {
        /// <summary>
        /// A part has either a wrapper (heater parts), a location (sub-mode parts) or neither;
        /// parts never sets both.
        /// </summary>
        public string wrapper { get; private set; }
        public string location { get; private set; }
        public List<LGThinQProperty> properties { get; private set; } = new List<LGThinQProperty>();
        public List<string> notifications { get; private set; } = new List<string>();
        public List<string> errors { get; private set; } = new List<string>();

        public string suffix
        {
            get { return wrapper ?? location ?? string.Empty; }
        }

        public static List<LGThinQPart> parts(string type, JObject profile)
        {
            List<LGThinQPart> results = new List<LGThinQPart>();

            if (profile == null)
            {
                return results;
            }

            if (type == "heater")
            {
                // Each wrapper key present in the profile gives its own part, so a heater profile
                // can yield zero, one or two parts.
                foreach (string key in new[] { "waterHeaterJobMode", "waterHeaterOperationMode" })
                {
                    JObject wrapped = profile[key] as JObject;

                    if (wrapped != null)
                    {
                        LGThinQPart part = new LGThinQPart { wrapper = key };
                        JObject map = wrapped["mapInfo"] as JObject;

                        if (map == null)
                        {
                            JArray maps = wrapped["mapInfo"] as JArray;
                            // mapInfo may be an object or an array. For an array, only its first
                            // object is read.
                            map = maps?.OfType<JObject>().FirstOrDefault();
                        }

                        part.read(map);
                        part.read(wrapped, profile);
                        results.Add(part);
                    }
                }
            }
            else
            {
                JArray entries = profile["mapInfo"] as JArray;

                if (entries != null)
                {
                    foreach (JObject entry in entries.OfType<JObject>())
                    {
                        // Entries without a non-empty sub-mode are skipped, so an array with none
                        // of them yields no parts.
                        string subMode = (string)entry["deviceInfo"]?["airState.subMode"];

                        if (!string.IsNullOrEmpty(subMode))
                        {
                            LGThinQPart part = new LGThinQPart { location = subMode };
                            part.read(entry);
                            part.read(profile, null);
                            results.Add(part);
                        }
                    }
                }
                else
                {
                    LGThinQPart part = new LGThinQPart();
                    // If mapInfo is missing here, read(map) gets null and the part has no
                    // properties, but it is still returned.
                    part.read(profile["mapInfo"] as JObject);
                    part.read(profile, null);
                    results.Add(part);
                }
            }

            return results;
        }

        private void read(JObject map, JObject profile)
        {
            // Values from the map take precedence. The profile is used only when the map has no
            // such token at all; a non-array token leaves the list empty.
            JToken basicCtrl = map?["monitoring"]?["basicCtrl"];

            if (basicCtrl == null)
            {
                basicCtrl = profile?["monitoring"]?["basicCtrl"];
            }

            if (basicCtrl is JArray basicList)
            {
                // Non-null names are kept once each, in their first order.
                notifications = basicList.Select(o => o?.Value<string>()).Where(r => r != null).Distinct().ToList();
            }

            JToken billingError = map?["billingError"];

            if (billingError == null)
            {
                billingError = profile?["billingError"];
            }

            if (billingError is JArray errorList)
            {
                errors = errorList.Select(o => o?.Value<string>()).Where(r => r != null).Distinct().ToList();
            }
        }

        private void read(JObject profile)
        {
            if (profile == null)
            {
                return;
            }

            foreach (JProperty p in profile.Properties())
            {
                // deviceInfo holds the part's identity, not properties, so its members are never
                // read.
                if (p.Name == "deviceInfo")
                {
                    continue;
                }

                if (p.Value is JObject map)
                {
                    foreach (JProperty r in map.Properties())
                    {
                        read(p.Name, r.Name, r.Value, null, null);
                    }
                }
                else if (p.Value is JArray entries)
                {
                    foreach (JObject entry in entries.OfType<JObject>())
                    {
                        // The sub-mode key is preferred over temperatureUnit as the selector. For
                        // example, an array entry with temperatureUnit "C" tags each of its other
                        // members with selectorKey temperatureUnit and selectorValue "C", so one
                        // name can appear once per unit.
                        string selectorKey = (entry["airState.subMode"] != null) ? "airState.subMode" :
                            (entry["temperatureUnit"] != null) ? "temperatureUnit" :
                            null;

                        string selectorValue = (selectorKey == null) ? null : (string)entry[selectorKey];

                        foreach (JProperty r in entry.Properties())
                        {
                            if (r.Name != selectorKey)
                            {
                                read(p.Name, r.Name, r.Value, selectorKey, selectorValue);
                            }
                        }
                    }
                }
            }
        }

        private void read(string resource, string name, JToken node, string selectorKey, string selectorValue)
        {
            JObject o = node as JObject;

            // Only objects that carry valueType become properties; everything else is ignored.
            if (o == null || o["valueType"] == null)
            {
                return;
            }

            JArray support = o["support"] as JArray;
            // A missing or non-array support gives read-only access.
            List<string> flags = support?.Select(u => (string)u)?.ToList() ?? new List<string> { "R" };

            LGThinQProperty property = new LGThinQProperty
            {
                resource = resource,
                name = name,
                selectorKey = selectorKey,
                selectorValue = selectorValue,
                type = (string)o["valueType"] ?? string.Empty,
                unit = (string)o["temperatureUnit"] ?? string.Empty,
                readable = flags.Contains("R"),
                writable = flags.Contains("W")
            };

            JObject check = o["check"] as JObject;
            JToken readNode = check?["R"];
            JToken writeNode = check == null ? null : check["W"];

            if (readNode is JArray readArray)
            {
                property.readValues = readArray.ToList();
            }

            if (writeNode is JArray writeArray)
            {
                property.writeValues = writeArray.ToList();
            }

            // A W range is preferred over an R range. For check {"W":{"min":0,"max":4}}, the
            // property gets min 0 and max 4, with step left null.
            JObject range = writeNode as JObject ?? readNode as JObject;

            if (range != null)
            {
                property.min = LGThinQValues.number(range["min"]);
                property.max = LGThinQValues.number(range["max"]);
                property.step = LGThinQValues.number(range["step"]);
            }

            // Properties are appended without a duplicate check, so find returns the first match.
            properties.Add(property);
        }

        public LGThinQProperty find(string resource, string name)
        {
            return properties.FirstOrDefault(p => p.resource == resource && p.name == name);
        }

        public List<LGThinQProperty> visible(bool celsius)
        {
            string expectedUnit = celsius ? "C" : "F";
            // Range properties are kept only when their unit matches. A range with no
            // temperatureUnit has unit "", so it is hidden in both modes.
            return properties.Where(p => !p.isRange || p.unit == expectedUnit).ToList();
        }

        public JToken state(JToken device)
        {
            if (device == null)
            {
                return null;
            }

            if (wrapper != null)
            {
                JToken wrapped = device[wrapper];

                // A wrapped array gives its first object; any other token, including null, is
                // returned as it is.
                if (!(wrapped is JArray))
                {
                    return wrapped;
                }

                return ((JArray)wrapped).OfType<JObject>().FirstOrDefault();
            }

            if (location != null)
            {
                if (device is JArray array)
                {
                    return array.OfType<JObject>()
                        .FirstOrDefault(o => (string)o["deviceInfo"]?["airState.subMode"] == location);
                }

                JObject single = device as JObject;

                // A single object is accepted only if its sub-mode matches this part's location;
                // otherwise the result is null.
                if ((string)single?["deviceInfo"]?["airState.subMode"] == location)
                {
                    return single;
                }

                return null;
            }

            if (device is JArray)
            {
                return ((JArray)device).OfType<JObject>().FirstOrDefault();
            }

            return device;
        }

        public static JToken value(JToken partState, LGThinQProperty p)
        {
            JToken resourceState = partState?[p.resource];

            if (resourceState == null)
            {
                return null;
            }

            JToken selector = resourceState;

            if (p.selectorKey != null)
            {
                JArray entries = resourceState as JArray;
                // For an array, the first object whose selector matches is used. A single object
                // is used only if its own selector matches.
                selector = entries?.OfType<JObject>().FirstOrDefault(x => (string)x[p.selectorKey] == p.selectorValue);

                if (selector == null && entries == null && (string)resourceState[p.selectorKey] == p.selectorValue)
                {
                    selector = resourceState;
                }
            }

            if (!(selector is JObject selectorObject))
            {
                return null;
            }

            JToken exact = selectorObject[p.name];

            if (exact != null)
            {
                return exact;
            }

            // Falls back to the unsuffixed name. For a property named targetC, a state of
            // {"temperatureUnit":"C","target":22} gives 22, a state without temperatureUnit also
            // gives the target value, and "F" gives null.
            string unit = p.temperatureUnit;

            if (unit != null && p.selectorKey != "temperatureUnit")
            {
                string selectorUnit = (string)selectorObject["temperatureUnit"];

                if (selectorUnit == null || selectorUnit.Equals(unit, StringComparison.OrdinalIgnoreCase))
                {
                    return selectorObject[p.baseName];
                }
            }

            return null;
        }

        public JObject payload(params KeyValuePair<LGThinQProperty, JToken>[] values)
        {
            JObject inner = new JObject();

            foreach (KeyValuePair<LGThinQProperty, JToken> pair in values)
            {
                LGThinQProperty p = pair.Key;

                // Values that share a resource are merged into one object, and a later value with
                // the same name replaces an earlier one.
                if (!(inner[p.resource] is JObject target))
                {
                    target = new JObject();
                    inner[p.resource] = target;
                }

                target[p.name] = pair.Value;

                if (p.selectorKey != null)
                {
                    // The selector pair is written next to the value, so the appliance can tell
                    // which unit or sub-mode entry is meant.
                    target[p.selectorKey] = p.selectorValue;
                }
            }

            // For example, power level 2 on a part with no wrapper or location gives
            // {"operation":{"airState.lightingState.displayControl":2}}. A wrapper nests this
            // whole object under the wrapper key, and a location adds deviceInfo instead.
            if (wrapper != null)
            {
                return new JObject { { wrapper, inner } };
            }

            if (location != null)
            {
                inner["deviceInfo"] = new JObject { { "airState.subMode", location } };
            }

            return inner;
        }

        public JObject payload(LGThinQProperty p, JToken value)
        {
            return payload(new KeyValuePair<LGThinQProperty, JToken>(p, value));
        }

        public override string ToString()
        {
            return string.Format("{0}: {1} properties", suffix, properties.Count);
        }
    }
}
