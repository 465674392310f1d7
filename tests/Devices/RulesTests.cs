/*
 * Tests the LGThinQValues helpers, which turn service values into what the driver shows, and
 * LGThinQPart, which splits a profile into parts. Each part lists its properties, picks its own
 * piece out of a state, and builds a payload wrapped the way the service expects. The last test
 * links a two-zone refrigerator and checks that each zone becomes a device named after its place.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace Tests.Devices
{
    // The rules the driver's jobs rest on: the service's values and the parts of a profile.
    public class RulesTests
    {
        [Fact]
        public void ValuesReadAsTheDriverShowsThem()
        {
            // Region codes are trimmed and matched without regard to case, and several countries
            // share one code.
            Assert.Equal(new[] { "KR", "KR", "CN", "AA" }, new[] { " us ", "CA", "IN", "GB" }.Select(LGThinQValues.region));
            // A blank status is unknown, matching ignores case, and several service states fold
            // into one status.
            Assert.Equal(new[] { SOLNOTECApplianceStatus.unknown, SOLNOTECApplianceStatus.off, SOLNOTECApplianceStatus.idle, SOLNOTECApplianceStatus.paused, SOLNOTECApplianceStatus.delayed, SOLNOTECApplianceStatus.finished, SOLNOTECApplianceStatus.running },
                new[] { " ", "power_off", "RINSE", "PAUSE_DOOR", "RESERVATION", "END", "DETECTING" }.Select(LGThinQValues.status));
            // Words are split at underscores, spaces, hyphens and camelCase humps, then
            // title-cased, while a digit-letter run like "2A" stays whole.
            Assert.Equal("Temp Uc Temp", LGThinQValues.words("TEMP_UC_TEMP"));
            Assert.Equal("Air Purifier Fan", LGThinQValues.words("airPurifierFan"));
            Assert.Equal("Course 2A Rinse", LGThinQValues.words("COURSE 2A-RINSE"));
            // text gives "" for null and writes booleans and numbers plainly. Enum strings are
            // title-cased, so "LOW" becomes "Low".
            Assert.Equal(new[] { "", "true", "3", "0.5", "Low" }, new JToken[] { null, true, 3, 0.5, "LOW" }.Select(LGThinQValues.text));
            // number parses numeric strings and gives null for text that is not a number or for
            // null.
            Assert.Equal(new double?[] { 2.5, 4, null, null }, new JToken[] { "2.5", 4, "x", null }.Select(LGThinQValues.number));
            Assert.Equal(new[] { true, true, false, false }, new JToken[] { "ENABLED", true, "off", null }.Select(LGThinQValues.flag));
            // The "DEVICE_" prefix is dropped, and an empty type reads "Unknown".
            Assert.Equal(new[] { "Air Conditioner", "Unknown" }, new[] { "DEVICE_AIR_CONDITIONER", "" }.Select(LGThinQValues.typeName));
            // Leftover seconds are dropped, so 3702 seconds reads "1h 1m", and a zero hour part is
            // left out entirely.
            Assert.Equal(new[] { "1h 1m", "5m" }, new long[] { 3702, 300 }.Select(LGThinQValues.duration));
        }

        /// <summary>
        /// This builds a Range property whose read check is fixed at 0 to 99 and whose write check
        /// takes min and max. The test expects 30 and 60 from the write check, not the read one.
        /// </summary>
        static JObject range(string unit, string support, double min, double max) =>
            JObject.Parse($"{{'valueType':'Range','temperatureUnit':'{unit}','support':[{support}],'check':{{'R':{{'min':0,'max':99}},'W':{{'min':{min},'max':{max}}}}}}}");

        [Fact]
        public void APartPicksItsPropertiesItsStateAndItsPayload()
        {
            // A heater gives a part per wrapper; its state is the wrapper's first object, its
            // payload nests under the wrapper.
            JObject heater = new JObject
            {
                ["waterHeaterJobMode"] = new JObject { ["mapInfo"] = new JArray(new JObject { ["temperature"] = new JObject { ["target"] = range("C", "'R','W'", 30, 60) } }) },
                ["waterHeaterOperationMode"] = new JObject { ["mapInfo"] = new JObject() }
            };
            // Each top-level wrapper key becomes a part, and its key becomes the part's suffix.
            List<LGThinQPart> heaterParts = LGThinQPart.parts("heater", heater);
            Assert.Equal(new[] { "waterHeaterJobMode", "waterHeaterOperationMode" }, heaterParts.Select(p => p.suffix));
            LGThinQProperty target = heaterParts[0].find("temperature", "target");
            Assert.Equal((30.0, 60.0), (target.min.Value, target.max.Value));
            JObject state = JObject.Parse("{'waterHeaterJobMode':[{'temperature':{'target':45}},{'temperature':{'target':1}}]}");
            // The state's wrapper holds an array, and its first object is read, so the value is
            // 45, not 1.
            Assert.Equal(45, (int)LGThinQPart.value(heaterParts[0].state(state), target));
            Assert.Equal("{\"waterHeaterJobMode\":{\"temperature\":{\"target\":50}}}", heaterParts[0].payload(target, 50).ToString(Newtonsoft.Json.Formatting.None));

            // Sub-mode entries give a part each; an entry without one gives none. A unit array tags
            // each member with its unit; a range without a unit of its own is visible in neither scale.
            JObject zones = JObject.Parse("{'mapInfo':[{'deviceInfo':{'airState.subMode':'COOL_ZONE'},'temp':[{'temperatureUnit':'C','goal':{'valueType':'Range','support':['R','W'],'check':{'W':{'min':1,'max':7}}}},{'temperatureUnit':'F','goal':{'valueType':'Range','support':['R','W'],'check':{'W':{'min':34,'max':44}}}}]},{'deviceInfo':{}},{'deviceInfo':{'airState.subMode':'FREEZE_ZONE'}}]}");
            // Of the three mapInfo entries, the middle one has no sub-mode, so only two parts
            // result.
            List<LGThinQPart> zoneParts = LGThinQPart.parts("DEVICE_REFRIGERATOR", zones);
            Assert.Equal(new[] { "COOL_ZONE", "FREEZE_ZONE" }, zoneParts.Select(p => p.location));
            LGThinQProperty goal = zoneParts[0].properties.First();
            Assert.Equal(("temperatureUnit", "C"), (goal.selectorKey, goal.selectorValue));
            Assert.Empty(zoneParts[0].visible(true));
            JArray zoneState = JArray.Parse("[{'deviceInfo':{'airState.subMode':'FREEZE_ZONE'}},{'deviceInfo':{'airState.subMode':'COOL_ZONE'},'temp':{'goal':3}}]");
            // The part finds its state by matching sub-mode, not by position: COOL_ZONE is second
            // in the array.
            Assert.Equal("COOL_ZONE", (string)zoneParts[0].state(zoneState)["deviceInfo"]["airState.subMode"]);
            JObject body = zoneParts[0].payload(goal, 3);
            // The payload carries both selectors, the unit from the array member and the sub-mode
            // from the entry, so the service can place the value.
            Assert.Equal(("C", "COOL_ZONE"), ((string)body["temp"]["temperatureUnit"], (string)body["deviceInfo"]["airState.subMode"]));
        }

        [Fact]
        public void AnApplianceOfSeveralPartsGivesADeviceEachNamedByItsPlace()
        {
            using Hub h = new Hub(link: false);
            // The alias is blank, so the device names come from the type name and each zone's
            // place.
            h.cloud.Add(JObject.Parse("{'deviceId':'fridge-1','deviceInfo':{'deviceType':'DEVICE_REFRIGERATOR','alias':' ','modelName':'F-9'},"
                + "'profile':{'mapInfo':[{'deviceInfo':{'airState.subMode':'COOL_ZONE'},'operation':{'operationMode':{'valueType':'Enum','support':['R']}}},{'deviceInfo':{'airState.subMode':'FREEZE_ZONE'},'operation':{'operationMode':{'valueType':'Enum','support':['R']}}}]},"
                + "'state':[{'deviceInfo':{'airState.subMode':'COOL_ZONE'},'operation':{'operationMode':'COOLING'}},{'deviceInfo':{'airState.subMode':'FREEZE_ZONE'},'operation':{'operationMode':'PAUSE'}}]}"));
            Assert.True(h.hub.Link(h.cloud.Token, "US"));
            // Each zone's device ID is the appliance ID followed by a colon and the sub-mode,
            // while SerialNumber stays the bare appliance ID.
            LGThinQAppliance cool = h.Device<LGThinQAppliance>("fridge-1:COOL_ZONE");
            LGThinQAppliance freeze = h.Device<LGThinQAppliance>("fridge-1:FREEZE_ZONE");
            Assert.Equal(("Refrigerator - Cool Zone", "F-9", "fridge-1"), (cool.Name, cool.Model, cool.SerialNumber));
            Assert.Equal("Refrigerator - Freeze Zone", freeze.Name);
            // COOLING reads as idle and PAUSE as paused, each taken from its own zone's state.
            Assert.Equal((SOLNOTECApplianceStatus.idle, SOLNOTECApplianceStatus.paused), (cool.status, freeze.status));
        }
    }
}
