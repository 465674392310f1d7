/*
 * Presents the display-lighting control of one appliance part as a light that can be switched and
 * dimmed. The constructor looks up the display-control value under the operation and mode
 * resources, and the operation property's max sets the number of levels. derive turns reported
 * state into isOn and I. setOn, setOff and setI all go through control, which updates local state
 * and then sends a payload through the driver.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    public class LGThinQLight : SOLNOTEC.BaseClass.SOLNOTECLightDevice, ILGThinQ
    {
        /// <summary>
        /// Assigned from outside after construction. While it is null, control still updates local
        /// state, but nothing is sent and no brightness is read back.
        /// </summary>
        internal CPLLCLGThinQ driver;
        private readonly LGThinQProperty powerProperty;
        private readonly LGThinQProperty brightnessProperty;
        /// <summary>
        /// Holds the last nonzero level so that setOn can restore it. It starts at levels, which is
        /// full brightness.
        /// </summary>
        private long savedBrightness;

        public string deviceId { get; }
        public string deviceType { get; }
        public LGThinQPart part { get; }

        public LGThinQLight(string deviceId, string deviceType, LGThinQPart part)
        {
            this.deviceId = deviceId;
            this.deviceType = deviceType;
            this.part = part;

            ID = deviceId + "-light";
            Manufacturer = "LG";
            Model = "ThinQ";

            powerProperty = part.find("operation", "airState.lightingState.displayControl");
            brightnessProperty = part.find("mode", "airState.lightingState.displayControl");

            // With no operation property, or no max above 1, levels is 1 and the light is only on
            // or off.
            isDimmable = levels > 1;
            savedBrightness = levels;
        }

        public long levels
        {
            // Never below 1, so the divisions in derive and control never divide by zero. A max of
            // 4 gives four steps.
            get { return (long)Math.Max(1d, powerProperty?.max ?? 1d); }
        }

        /// <summary>
        /// Uses the same lookup as the constructor, so a light built from a part that passes this
        /// check always has a power property.
        /// </summary>
        public static bool has(LGThinQPart part)
        {
            return part.find("operation", "airState.lightingState.displayControl") != null;
        }

        public List<string> derive(JToken state, bool online)
        {
            onConsole?.Invoke(string.Format("LGThinQLight 'Name': {0} derive() online: {1}", Name, online));

            isAvailable = online;

            if (!online || powerProperty == null)
            {
                // Returns an empty list in every case. Offline state is shown only through
                // isAvailable.
                return new List<string>();
            }

            // A missing or non-numeric value reads as 0, which shows the light as off. For levels
            // 4, a reported 2 gives I = 0.5.
            long level = (long)LGThinQValues.number(LGThinQPart.value(state, powerProperty)).GetValueOrDefault();

            isOn = level > 0;

            if (isOn)
            {
                savedBrightness = level;
            }

            I = Math.Min(1d, (double)level / levels);

            return new List<string>();
        }

        public override void setOn()
        {
            onConsole?.Invoke("LGThinQLight 'Name': " + Name + " setOn()");

            // If no nonzero level has been kept, the light turns on at full level.
            control(savedBrightness > 0 ? savedBrightness : levels);
        }

        public override void setOff()
        {
            onConsole?.Invoke("LGThinQLight 'Name': " + Name + " setOff()");

            control(0L);
        }

        public override void setI()
        {
            onConsole?.Invoke(string.Format("LGThinQLight 'Name': {0} setI(), I = {1}", Name, I));

            control((long)Math.Round(Math.Max(0d, Math.Min(1d, I)) * levels));
        }

        private void control(long level)
        {
            onConsole?.Invoke(string.Format("LGThinQLight 'Name': {0} control() level = {1}", Name, level));

            if (powerProperty == null)
            {
                return;
            }

            // Local state changes before the appliance replies, so the next derive call overwrites
            // it with what the appliance reports.
            if (level > 0)
            {
                savedBrightness = level;
            }

            isOn = level > 0;
            I = (double)level / levels;

            List<KeyValuePair<LGThinQProperty, JToken>> values =
                new List<KeyValuePair<LGThinQProperty, JToken>> { new KeyValuePair<LGThinQProperty, JToken>(powerProperty, level) };

            // The current mode value under the same name is sent back unchanged with the new
            // level, but only when the driver's state holds a non-null one.
            JToken brightness = brightnessProperty == null ? null : LGThinQPart.value(driver?.deviceState(this), brightnessProperty);

            if (brightness != null && brightness.Type != JTokenType.Null)
            {
                values.Add(new KeyValuePair<LGThinQProperty, JToken>(brightnessProperty, brightness));
            }

            driver?.control(this, part.payload(values.ToArray()));
        }

        public override string ToString()
        {
            return string.Format("LGThinQLight 'Name': {0}, 'ID': {1}, 'isAvailable': {2}, 'isOn': {3}, 'I' = {4}",
                Name, ID, isAvailable ? "true" : "false", isOn ? "true" : "false", I);
        }
    }
}
