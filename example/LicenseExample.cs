// `license <folder>`: the licensing library as a driver uses it.
using System;
using System.Reflection;
using System.Threading;

using SOLNOTEC.License;
using SOLNOTEC.Support;

namespace Example
{
    public static class LicenseExample
    {
        public static int Run(string[] args)
        {
            // args[0] is the command word itself, so the folder is the second argument.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: license <folder>");
                return 1;
            }
            string folder = args[1];
            SOLNOTECFile.EnsureDirectory(folder);
            string mac = SOLNOTECLicenseKey.MAC();
            string key = SOLNOTECLicenseKey.getKey("SOLNOTEC.LGThinQ", mac);
            Console.WriteLine("MAC " + mac + ", key " + key);
            SOLNOTECLicenseFiles.writeFlag(folder, SOLNOTECLicensePaths.cAll);
            // The entry name is built from the sku, the key just computed, an id and a version,
            // and the listing below reads it back.
            SOLNOTECLicenseFiles.writeFlag(folder, SOLNOTECLicenseFiles.entryName("SOLNOTEC.LGThinQ", key, "1234-5678", "1.0.2"));
            foreach (SkuKey entry in SOLNOTECLicenseFiles.list(folder))
            {
                Console.WriteLine("entry " + entry.isEntry + ": sku " + entry.sku + ", key " + entry.key + ", id " + entry.id + ", version " + entry.version);
            }

            Assembly driver = typeof(SOLNOTECLicenseFiles).Assembly;
            // The debug flag is named after the assembly that holds SOLNOTECLicenseFiles.
            string flag = driver.GetName().Name;
            SOLNOTECLicenseFiles.ensureDirs();
            // Removing the flag first lets the later write show up as a turn from off to on.
            SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cDebug, flag);
            AutoResetEvent changed = new AutoResetEvent(false);
            using (SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(driver, "LGThinQ", false))
            {
                debug.onChanged = on => { Console.WriteLine("debug " + (on ? "on" : "off")); changed.Set(); };
                debug.Start();
                SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cDebug, flag);
                // Each wait gives up after five seconds, so the run continues even if onChanged
                // never fires.
                changed.WaitOne(5000);
                debug.Log("a message while debugging");
                SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cDebug, flag);
                changed.WaitOne(5000);
            }
            return 0;
        }
    }
}
