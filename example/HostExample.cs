// The default command: the host's part. It starts the LG ThinQ cloud's stand-in with its shipped
// data, writes the setting that points the driver at it (LGThinQ.json beside the driver's
// assembly), constructs Platform as the host does and then takes typed commands on stdin.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using LGThinQCloud;
using Newtonsoft.Json.Linq;
using SOLNOTEC.SDK.LGThinQ.Platform;

namespace Example
{
    public static class HostExample
    {
        /// <summary>
        /// Printed at start, for any unknown command and whenever a malformed line is caught below.
        /// </summary>
        const string help = "commands: form | set <key> <value> | apply [step] | devices | configure <n> | run <n> <action> [value] | play <id> <json> | alert <id> <TEXT> | quit";

        public static int Run()
        {
            using CloudServer cloud = new CloudServer();
            cloud.Start();
            // The setting file goes into the folder of the assembly that holds Platform and
            // overwrites any earlier one there, before Platform is constructed.
            string driver = Path.GetDirectoryName(typeof(Platform).Assembly.Location);
            File.WriteAllText(Path.Combine(driver, "LGThinQ.json"), new JObject { ["host"] = cloud.Url }.ToString());
            Console.WriteLine($"cloud stand-in at {cloud.Url}, account token {cloud.Token}");

            DriverControllerCreationArgs args = new DriverControllerCreationArgs();
            // The Changed callback only prints a marker; the device list itself is read again from
            // resources on each command.
            DriverImplementationResources resources = new DriverImplementationResources { Changed = () => Console.WriteLine("[devices changed]") };
            using Platform platform = new Platform(args, resources);
            DataDrivenConfigurationController form = platform.ConfigurationController;
            // Values for items that are not live wait here until an apply sends them as one step.
            Dictionary<string, DriverEntityValue?> pending = new Dictionary<string, DriverEntityValue?>();
            Console.WriteLine(help);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // With a limit of four parts the last part keeps the rest of the line, so "run 2
                // mode Cool Dry" gives run, 2, mode and "Cool Dry".
                string[] w = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                try
                {
                    // The list is read per command, so the numbers shown by devices follow the
                    // current pairing.
                    List<DriverEntity> devices = resources.PairedDevices;
                    // device is null unless the second word is a 1-based index in range; with
                    // three devices "configure 4" leaves it null, and the NullReferenceException
                    // from using it lands in the catch below, which prints help.
                    DriverEntity device = w.Length > 1 && int.TryParse(w[1], out int n) && n >= 1 && n <= devices.Count ? devices[n - 1] : null;
                    switch (w[0])
                    {
                        case "form":
                            foreach (ConfigurationItem i in args.Definition.Items.Where(form.IsShown))
                                Console.WriteLine($"[{i.StepId}] {i.Key} ({i.Kind}{(i.Required ? ", required" : "")}{(i.Live ? ", live" : "")}) {i.Label} = {i.Value}{(i.Choices == null ? "" : " of " + string.Join(" | ", i.Choices))}");
                            break;
                        case "set":
                            string key = w[1];
                            // A separate three-way split keeps spaces in the value: "set name
                            // Living Room" stores "Living Room"; a missing value throws
                            // IndexOutOfRangeException.
                            DriverEntityValue v = value(line.Trim().Split(' ', 3)[2]);
                            // A live item is applied at once through UpdateItem on its own step,
                            // without waiting for apply.
                            if (form.Item(key)?.Live == true) show(form.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.UpdateItem, form.Item(key).StepId, new Dictionary<string, DriverEntityValue?> { [key] = v }));
                            else pending[key] = v;
                            break;
                        case "apply":
                            // A missing step name means the definition's last step; pending is
                            // replaced afterwards even when errors come back, so rejected values
                            // must be set again.
                            show(form.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.UpdateStep, w.Length > 1 ? string.Join(" ", w.Skip(1)) : args.Definition.Steps.Last(), pending));
                            pending = new Dictionary<string, DriverEntityValue?>();
                            break;
                        case "devices":
                            for (int k = 0; k < devices.Count; k++)
                            {
                                DriverEntity d = devices[k];
                                Console.WriteLine($"{k + 1}. {d.Name} [{d.Category}] {d.Id}");
                                foreach (var kv in d.Values.OrderBy(p => p.Key)) Console.WriteLine($"     {kv.Key} = {kv.Value}");
                                if (!d.Actions.IsEmpty) Console.WriteLine("     actions: " + string.Join(", ", d.Actions.Keys.OrderBy(a => a)));
                                if (!d.Events.IsEmpty) Console.WriteLine("     events: " + string.Join(", ", d.Events.Keys));
                            }
                            break;
                        case "configure":
                            // The handler is set here, so a device's events print once it has been
                            // configured.
                            device.EventRaised = e => Console.WriteLine($"[event] {device.Name}: {e}");
                            // The device's own form is applied at its last step with no values.
                            show(device.ConfigurationController.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.UpdateStep, device.ConfigurationController.Args.Definition.Steps.Last(), null));
                            break;
                        case "run":
                            string[] r = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
                            // The rest of the line becomes the action's value through value(), so
                            // "run 1 setPoint 22" passes the double 22; without it the action gets
                            // null.
                            if (device.Actions.TryGetValue(r[2], out Action<DriverEntityValue?> run)) run(r.Length > 3 ? value(r[3]) : null);
                            else Console.WriteLine("no such action");
                            break;
                        case "play":
                            Console.WriteLine(cloud.SetState(w[1], JObject.Parse(line.Trim().Split(' ', 3)[2])) ? "played" : "no such appliance");
                            break;
                        case "alert":
                            // Only the third word is sent as the alert text.
                            cloud.Alert(w[1], "alert", w[2]);
                            break;
                        case "quit":
                            return 0;
                        default:
                            Console.WriteLine(help);
                            break;
                    }
                }
                catch (Exception e) when (e is IndexOutOfRangeException || e is NullReferenceException || e is FormatException)
                {
                    Console.WriteLine(help);
                }
            }
            // End of input ends the loop and returns 0, as quit does.
            return 0;
        }

        /// <summary>
        /// Tries bool first, then an invariant-culture double, else keeps the text: "true" gives a
        /// bool, "22.5" and "1e3" give numbers, "22,5" stays text.
        /// </summary>
        static DriverEntityValue value(string text)
        {
            if (bool.TryParse(text, out bool b)) return new DriverEntityValue(b);
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return new DriverEntityValue(d);
            return new DriverEntityValue(text);
        }

        static void show(ConfigurationItemErrors errors)
        {
            // A null result means the form took the values; otherwise one line per item key with
            // its error.
            Console.WriteLine(errors == null ? "applied" : string.Join("\n", errors.Select(e => $"error {e.Key}: {e.Value}")));
        }
    }
}
