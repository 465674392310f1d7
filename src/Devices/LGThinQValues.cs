/*
 * Converts raw LGThinQ data into driver values. It maps a country code to one of three region
 * codes and a state code to the base-class appliance status. It also turns JSON tokens into text,
 * numbers or flags. words is the shared text step: text sends string values through it, typeName
 * sends device types through it after removing the prefix, and words hands each word to
 * capitalize. Every member is static and the lookup sets are not changed here, so calls can come
 * in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices {
    // LGThinQValues translates raw LGThinQ countries, device types, values and state codes.
    public static class LGThinQValues {
        #region Device types

        // Device types the driver models.
        public const string cAirConditioner = "DEVICE_AIR_CONDITIONER";
        /// <summary>
        /// typeName turns these into labels, so cCeilingFan gives "Ceiling Fan".
        /// </summary>
        public const string cCeilingFan     = "DEVICE_CEILING_FAN";
        public const string cHood           = "DEVICE_HOOD";
        public const string cWashTower      = "DEVICE_WASHTOWER";
        public const string cRefrigerator   = "DEVICE_REFRIGERATOR";
        public const string cOven           = "DEVICE_OVEN";

        #endregion

        #region Private data

        /// <summary>
        /// Lookups match only after trimming and upper-casing, so these sets hold upper-case codes
        /// only.
        /// </summary>
        private static readonly HashSet<string> primaryCountries = new HashSet<string>("KR,US,CA".Split(','));
        private static readonly HashSet<string> chinaCountries = new HashSet<string>("CN,IN".Split(','));
        /// <summary>
        /// Matching is exact, so "INITIAL" means off while "INITIAL_BIT" in the idle set means
        /// idle.
        /// </summary>
        private static readonly HashSet<string> offStates = new HashSet<string>() { "POWER_OFF", "INITIAL" };
        private static readonly HashSet<string> idleStates = new HashSet<string>() { "INITIAL_BIT", "REFRIGERATION", "CLEAN_READY", "WATER_SUPPLY", "DETERGENT", "SOFTENER", "CLEAN_MODULE", "DRY_MAINTENANCE", "PARTITION_REFILLING", "SENSING", "DRUM_MAINTENANCE", "BODYCHECK", "DEODORIZATION", "WASHING_RESERVATION", "DRYING_RESERVATION", "CHOOSE_COURSE", "CREASE_PREVENTION", "COOLING", "DRAIN_DRYING", "RINSE", "WHITENING", "SELFCLEANING" };
        private static readonly HashSet<string> pausedStates = new HashSet<string>() { "PAUSE", "PAUSE_WATER", "PAUSE_DOOR", "TEMP_50" };
        private static readonly HashSet<string> delayedStates = new HashSet<string>() { "RESERVATION", "WAIT" };
        /// <summary>
        /// "OFF" counts as finished, while "POWER_OFF" in offStates counts as off.
        /// </summary>
        private static readonly HashSet<string> finishedStates = new HashSet<string>() { "END", "COMPLETE", "OFF", "END_EMPTY_WATER", "CHANGE_FILTER", "CLEAN_FILTER", "CHECK_WATER" };

        #endregion

        #region Public methods and properties

        // Country -> region code.
        public static string region(string country) {
            string c = (country ?? string.Empty).Trim().ToUpperInvariant();
            if (primaryCountries.Contains(c)) {
                return "KR";
            }
            if (chinaCountries.Contains(c)) {
                return "CN";
            }
            // A null, empty or unlisted country, such as "de", falls through to "AA".
            return "AA";
        }

        // Map an LGThinQ state title to the base-class status.
        public static SOLNOTECApplianceStatus status(string state) {
            string key = (state ?? string.Empty).Trim().ToUpperInvariant();
            if (key.Length == 0) {
                // "" or missing state code
                return SOLNOTECApplianceStatus.unknown;
            }
            if (offStates.Contains(key)) {
                return SOLNOTECApplianceStatus.off;
            }
            if (idleStates.Contains(key)) {
                return SOLNOTECApplianceStatus.idle;
            }
            if (pausedStates.Contains(key)) {
                return SOLNOTECApplianceStatus.paused;
            }
            if (delayedStates.Contains(key)) {
                return SOLNOTECApplianceStatus.delayed;
            }
            if (finishedStates.Contains(key)) {
                return SOLNOTECApplianceStatus.finished;
            }
            // Any non-empty code found in no set counts as running, so a new LGThinQ state shows
            // as running until it is added to a set.
            return SOLNOTECApplianceStatus.running;
        }

        // TEMP_UC_TEMP -> "Temp Uc Temp"
        public static string words(string code) {
            if (string.IsNullOrEmpty(code)) {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            bool allUpper = code.ToUpperInvariant() == code;
            // A value in capitals is already words; one mixed case is CamelCase, so it splits between the two.
            for (int i = 0; i < code.Length; i++) {
                char ch = code[i];
                if (ch == '_' || ch == '-' || ch == ' ') {
                    // Runs of separators collapse into one space, and leading separators add
                    // nothing because sb is still empty.
                    if (sb.Length > 0 && sb[sb.Length - 1] != ' ') {
                        sb.Append(' ');
                    }
                    continue;
                }
                // A space goes in only where a lower-case letter or digit meets a capital.
                // "airConditioner" becomes "air Conditioner", but "XMLFile" stays one word and
                // comes out as "Xmlfile".
                if (!allUpper && i > 0 && char.IsUpper(ch) && !char.IsUpper(code[i - 1])
                        && sb.Length > 0 && sb[sb.Length - 1] != ' ') {
                    sb.Append(' ');
                }
                sb.Append(ch);
            }
            // RemoveEmptyEntries drops a trailing space and guarantees capitalize a non-empty
            // word, so its p[0] is safe.
            string[] parts = sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", parts.Select(capitalize));
        }

        // LGThinQ value to JSON-safe text: null -> "", bool -> "true"/"false",
        // integers and fractions -> invariant text, strings as words.
        public static string text(JToken v) {
            if (v == null || v.Type == JTokenType.Null) {
                return string.Empty;
            }
            switch (v.Type) {
                case JTokenType.Boolean: return v.Value<bool>() ? "true" : "false";
                case JTokenType.Integer: return v.Value<long>().ToString(CultureInfo.InvariantCulture);
                // The format gives up to eleven decimals and no exponent: 21.5 gives "21.5" and
                // 1.0 gives "1".
                case JTokenType.Float: return v.Value<double>().ToString("0.###########", CultureInfo.InvariantCulture);
                // String values become labels, so "POWER_OFF" gives "Power Off".
                case JTokenType.String: return words((string)v);
                // Objects, arrays and other token types give empty text.
                default: return string.Empty;
            }
        }

        // LGThinQ number as a double: JSON numbers, and numeric strings;
        // null for anything else.
        public static double? number(JToken v) {
            if (v == null) {
                return null;
            }
            if (v.Type == JTokenType.Integer || v.Type == JTokenType.Float) {
                return v.Value<double>();
            }
            double d;
            // NumberStyles.Float accepts a sign, a decimal point, an exponent and surrounding
            // spaces, but no thousands separators. So "21.5" gives 21.5 and "1,000" gives null.
            if (v.Type == JTokenType.String && double.TryParse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) {
                return d;
            }
            return null;
        }

        // LGThinQ boolean as a flag: true, or the capability 'enabled'/'on'/'yes' strings.
        public static bool flag(JToken v) {
            if (v == null) {
                return false;
            }
            if (v.Type == JTokenType.Boolean) {
                return v.Value<bool>();
            }
            // A JSON null casts to a null string and so reads as false.
            string s = (string)v ?? string.Empty;
            return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("enabled", StringComparison.OrdinalIgnoreCase)
                || s.Equals("on", StringComparison.OrdinalIgnoreCase) || s.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        // DEVICE_AIR_CONDITIONER -> "Air Conditioner"
        public static string typeName(string type) {
            // The prefix "DEVICE_" is seven characters, so "DEVICE_OVEN" leaves "OVEN" and becomes
            // "Oven". A bare "DEVICE_" or a null type leaves no words and gives "Unknown".
            string stripped = (type ?? string.Empty).StartsWith("DEVICE_") ? type.Substring(7) : (type ?? string.Empty);
            string code = words(stripped);
            return code.Length > 0 ? code : "Unknown";
        }

        // 3702 seconds -> "1h 1m"; 300 -> "5m".
        public static string duration(long seconds) {
            // Leftover seconds are dropped. 3702 gives 1 hour and (102 / 60) = 1 minute, and 59
            // gives "0m".
            long hours = seconds / 3600, minutes = (seconds % 3600) / 60;
            // Whole hours still show their minutes, so 7200 gives "2h 0m".
            return hours > 0 ? hours + "h " + minutes + "m" : minutes + "m";
        }

        #endregion

        #region Private methods

        // A word in capitals with digits stays as it is; any other gets a capital
        // first letter and the rest in lower case.
        private static string capitalize(string p) {
            // "TEMP50" is kept as it is, but "temp50" is not all capitals and becomes "Temp50".
            if (p.Any(char.IsDigit) && p.ToUpperInvariant() == p) {
                return p;
            }
            return char.ToUpperInvariant(p[0]) + p.Substring(1).ToLowerInvariant();
        }

        #endregion
    }
}
