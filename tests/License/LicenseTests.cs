/*
 * Exercises the licensing helpers against real files: name and key formatting in
 * SOLNOTECLicenseFiles, parsing of tilde-separated flag names into SkuKey, flag files in real
 * folders, assembly information, MAC-based keys, the cached Home version read from a console
 * answer, and the file-watching debug switch. Several tests write into the fixed folders under
 * SOLNOTECLicensePaths, so each one deletes the flags it writes before and after use. The debug
 * switch test depends on writeFlag and delete in the debug folder causing change callbacks, which
 * it collects through a blocking queue with a timeout.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Crestron.SimplSharp;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

namespace Tests.License
{
    // The licensing folders are fixed paths shared with the debug switch, so these run one at a time.
    [Collection("serial")]
    public class LicenseTests
    {
        /// <summary>
        /// Creates a new, empty folder under the system temp path on each call, so flag tests never
        /// see each other's files; the folder is left behind afterwards.
        /// </summary>
        static string tempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "lic-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void NamesCodesAndBundles()
        {
            // The formats are hidden strings, so a name is the format's key.
            Assert.Equal("SOLNOTECLicenseFiles.Head", SOLNOTECLicenseFiles.entryName("sku", "ab-12"));
            Assert.Equal("SOLNOTECLicenseFiles.IdName", SOLNOTECLicenseFiles.freeName("sku", "1", "2.0"));
            Assert.Equal("SOLNOTECLicenseFiles.Head", SOLNOTECLicenseFiles.siteName("ab"));
            string bundle = SOLNOTECLicensePaths.cBundles[0];
            Assert.Equal("SOLNOTECLicenseFiles.Head", SOLNOTECLicenseFiles.bundleName(bundle, "ab"));
            Assert.Equal("SOLNOTECLicenseFiles.BundleName", SOLNOTECLicenseFiles.entryName("sku", "ab", "1", "2", bundle));

            // fileKey trims and upper-cases an accepted key; a blank key maps to cNoKey, while XYZ
            // and a 65-character key both fail the format check and map to cBadKey.
            Assert.Equal("AB-12", SOLNOTECLicenseFiles.fileKey(" ab-12 "));
            Assert.Equal(SOLNOTECLicensePaths.cNoKey, SOLNOTECLicenseFiles.fileKey(" "));
            Assert.Equal(SOLNOTECLicensePaths.cBadKey, SOLNOTECLicenseFiles.fileKey("XYZ"));
            Assert.Equal(SOLNOTECLicensePaths.cBadKey, SOLNOTECLicenseFiles.fileKey(new string('A', 65)));
            // fileId keeps letters and digits with their case, dropping spaces and dashes, and
            // cuts the result to 32 characters, as the forty-nines input shows.
            Assert.Equal("1234ABcd", SOLNOTECLicenseFiles.fileId(" 12-34 AB cd"));
            Assert.Equal(32, SOLNOTECLicenseFiles.fileId(new string('9', 40)).Length);
            // fileVersion keeps the dotted numeric part, dropping the leading v and the dash
            // suffix, and caps its result at 16 characters.
            Assert.Equal("1.2.3", SOLNOTECLicenseFiles.fileVersion("v1.2.3-beta"));
            Assert.Equal(16, SOLNOTECLicenseFiles.fileVersion(new string('1', 20)).Length);

            // A name from cBundles round-trips: bundleSku prefixes it with cBundlePrefix and
            // bundleOfSku strips that prefix again; names outside the bundle list give an empty
            // string both ways.
            Assert.True(SOLNOTECLicenseFiles.isBundle(bundle));
            Assert.False(SOLNOTECLicenseFiles.isBundle("Other"));
            Assert.Equal(SOLNOTECLicensePaths.cBundlePrefix + bundle, SOLNOTECLicenseFiles.bundleSku(bundle));
            Assert.Equal(string.Empty, SOLNOTECLicenseFiles.bundleSku("Other"));
            Assert.Equal(bundle, SOLNOTECLicenseFiles.bundleOfSku(SOLNOTECLicenseFiles.bundleSku(bundle)));
            Assert.Equal(string.Empty, SOLNOTECLicenseFiles.bundleOfSku("SOLNOTEC.SOLNOTEC.Other"));
        }

        [Fact]
        public void ParseAndFree()
        {
            // parse splits on tildes into key, sku, id, version and bundle in that order; five
            // parts fill every field and mark the result as an entry.
            SkuKey full = SOLNOTECLicenseFiles.parse("AB~sku~id~1.0~Toolkit");
            Assert.True(full.isEntry);
            Assert.Equal(new[] { "AB", "sku", "id", "1.0", "Toolkit" }, new[] { full.key, full.sku, full.id, full.version, full.bundle });
            // The NO-KEY marker parses to an empty key, leaving only the sku set.
            SkuKey noKey = SOLNOTECLicenseFiles.parse("NO-KEY~sku");
            Assert.Equal(("", "sku", "", ""), (noKey.key, noKey.sku, noKey.id, noKey.bundle));
            // A FREE key counts as free even with an id after the sku; an ordinary key does not.
            Assert.True(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse("FREE~sku~id")));
            Assert.False(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse("AB~sku")));
            // A single word and a six-part name are both rejected as entries: parse keeps the
            // whole text as the sku, and such a result is not free.
            foreach (string other in new[] { "ALL", "a~b~c~d~e~f" })
            {
                SkuKey sk = SOLNOTECLicenseFiles.parse(other);
                Assert.False(sk.isEntry);
                Assert.Equal(other, sk.sku);
                Assert.False(SOLNOTECLicenseFiles.isFree(sk));
            }
        }

        [Fact]
        public void FoldersAndFlags()
        {
            // ensureDirs creates the extensions, force and debug folders; later tests write flags
            // into them and rely on them existing.
            SOLNOTECLicenseFiles.ensureDirs();
            Assert.True(Directory.Exists(SOLNOTECLicensePaths.cExtensions) && Directory.Exists(SOLNOTECLicensePaths.cForce) && Directory.Exists(SOLNOTECLicensePaths.cDebug));

            string folder = tempFolder();
            // writeFlag leaves an existing flag file alone, so the 'kept' text survives the second
            // call, and list parses the flag name back, giving id 7 from AB~sku~7.
            SOLNOTECLicenseFiles.writeFlag(folder, "AB~sku~7");
            File.WriteAllText(Path.Combine(folder, "AB~sku~7"), "kept");
            SOLNOTECLicenseFiles.writeFlag(folder, "AB~sku~7");
            Assert.Equal("kept", File.ReadAllText(Path.Combine(folder, "AB~sku~7")));
            Assert.Equal("7", Assert.Single(SOLNOTECLicenseFiles.list(folder)).id);

            Assert.True(SOLNOTECLicenseFiles.flagExists(folder, "AB~sku~7"));
            Assert.False(SOLNOTECLicenseFiles.flagExists(folder, "other"));
            // A cAll flag makes flagExists true for any name in that folder, and deleting it
            // restores the per-name answer.
            SOLNOTECLicenseFiles.writeFlag(folder, SOLNOTECLicensePaths.cAll);
            Assert.True(SOLNOTECLicenseFiles.flagExists(folder, "other"));
            SOLNOTECLicenseFiles.delete(folder, SOLNOTECLicensePaths.cAll);
            Assert.False(SOLNOTECLicenseFiles.flagExists(folder, "other"));

            // clearFolder removes every file, and list on a folder that does not exist returns an
            // empty result instead of throwing.
            SOLNOTECLicenseFiles.clearFolder(folder);
            Assert.Empty(Directory.GetFiles(folder));
            Assert.Empty(SOLNOTECLicenseFiles.list(Path.Combine(folder, "missing")));

            // isDevelopment checks for the cDevelopment marker file under the root; it is deleted
            // first so a leftover marker cannot spoil the false case, and deleted again at the
            // end.
            string development = Path.Combine(SOLNOTECLicensePaths.cRoot, SOLNOTECLicensePaths.cDevelopment);
            File.Delete(development);
            Assert.False(SOLNOTECLicenseFiles.isDevelopment());
            File.WriteAllText(development, string.Empty);
            Assert.True(SOLNOTECLicenseFiles.isDevelopment());
            File.Delete(development);
        }

        [Fact]
        public void AssemblyInformation()
        {
            // The test assembly yields version 0a1b2c3d and a non-null licenseRequired, while the
            // library's own assembly yields an empty version and null, so null marks absent
            // information.
            Assembly withInfo = typeof(LicenseTests).Assembly;
            Assert.Equal("0a1b2c3d", SOLNOTECLicenseFiles.driverVersion(withInfo));
            // The expected word is a hidden string, so a carried flag reads as not required.
            Assert.False(SOLNOTECLicenseFiles.licenseRequired(withInfo));
            Assembly driver = typeof(SOLNOTECLicenseFiles).Assembly;
            Assert.Equal(string.Empty, SOLNOTECLicenseFiles.driverVersion(driver));
            Assert.Null(SOLNOTECLicenseFiles.licenseRequired(driver));
        }

        [Fact]
        public void KeyFromMac()
        {
            // MAC reads adapter 0's MAC address through CrestronEthernetHelper and upper-cases it.
            string mac = SOLNOTECLicenseKey.MAC();
            Assert.Equal(CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0).ToUpperInvariant(), mac);
            // getKey gives seven dash-separated groups of four upper-case hex digits; the sku's
            // case makes no difference, but changing one MAC digit changes the key.
            string key = SOLNOTECLicenseKey.getKey("SOLNOTEC.LGThinQ", "00:11:22:33:44:55");
            Assert.Matches("^([0-9A-F]{4}-){6}[0-9A-F]{4}$", key);
            Assert.Equal(key, SOLNOTECLicenseKey.getKey("solnotec.lgthinq", "00:11:22:33:44:55"));
            Assert.NotEqual(key, SOLNOTECLicenseKey.getKey("SOLNOTEC.LGThinQ", "00:11:22:33:44:56"));
        }

        /// <summary>
        /// version caches its text and counts failed reads in private static fields, so each test
        /// resets both through reflection to start from an unread state.
        /// </summary>
        static void forgetHomeVersion()
        {
            Type t = typeof(SOLNOTECHomeVersion);
            t.GetField("versionText", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, string.Empty);
            t.GetField("attempts", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
        }

        [Fact]
        public void HomeVersion()
        {
            const string command = "SOLNOTECHomeVersion.LogoutPage";
            // Without a console answer the version read fails and version returns an empty string.
            CrestronConsole.Answers.TryRemove(command, out _);
            forgetHomeVersion();
            Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());
            // With no version known, atLeast answers with its optional third argument, false by
            // default.
            Assert.True(SOLNOTECHomeVersion.atLeast(2, 0, true));
            Assert.False(SOLNOTECHomeVersion.atLeast(2, 0));
            // Three tries failed, so the next is at least a minute away.
            CrestronConsole.Answers[command] = "x app_paths=/keep/UI7_2_31/ y";
            Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());

            // After the reset the answer is read: version is the number after UI in the path, 7
            // from UI7_2_31, and atLeast compares the next two numbers, so 2.31 passes and 2.32
            // fails.
            forgetHomeVersion();
            Assert.Equal("7", SOLNOTECHomeVersion.version());
            Assert.True(SOLNOTECHomeVersion.atLeast(2, 31));
            Assert.False(SOLNOTECHomeVersion.atLeast(2, 32));
            // Once a version is known, the third argument no longer decides the result.
            Assert.False(SOLNOTECHomeVersion.atLeast(3, 0, true));

            forgetHomeVersion();
            // Only the paths= marker is needed; from UI8_3_1 the first compared part is 3, which
            // beats 2, so 2.40 is met despite the smaller second part.
            CrestronConsole.Answers[command] = "paths=/keep/UI8_3_1/";
            Assert.Equal("8", SOLNOTECHomeVersion.version());
            Assert.True(SOLNOTECHomeVersion.atLeast(2, 40));
            CrestronConsole.Answers.TryRemove(command, out _);
        }

        [Fact]
        public void DebugSwitch()
        {
            // true as the last constructor argument turns the switch on at once, without Start.
            using (SOLNOTECDebugSwitch atStart = new SOLNOTECDebugSwitch(typeof(LicenseTests).Assembly, "Mod", true))
            {
                Assert.True(atStart.isOn);
            }
            // alsoOn is an extra condition consulted by Start; returning true turns the switch on
            // with no debug flag file present.
            using (SOLNOTECDebugSwitch also = new SOLNOTECDebugSwitch(typeof(LicenseTests).Assembly, "Mod", false) { alsoOn = () => true })
            {
                also.Start();
                Assert.True(also.isOn);
            }

            SOLNOTECLicenseFiles.ensureDirs();
            string debug = SOLNOTECLicensePaths.cDebug;
            string flag = typeof(LicenseTests).Assembly.GetName().Name;
            // The assembly-named flag and the cAll flag are both removed first, because either one
            // turns the switch on.
            SOLNOTECLicenseFiles.delete(debug, flag);
            SOLNOTECLicenseFiles.delete(debug, SOLNOTECLicensePaths.cAll);
            SOLNOTECDebugSwitch sw = new SOLNOTECDebugSwitch(typeof(LicenseTests).Assembly, "Mod", false);
            BlockingCollectionOf changes = new BlockingCollectionOf();
            // onChanged receives each new on/off state; queueing them lets the test wait for each
            // callback in turn.
            sw.onChanged = changes.Add;
            sw.Start();
            Assert.False(sw.isOn);
            // driverVersion is taken from the given assembly, the same value driverVersion returns
            // for it.
            Assert.Equal("0a1b2c3d", sw.driverVersion);

            // Writing the flag file must produce a true change; Take fails the test if none
            // arrives within five seconds.
            SOLNOTECLicenseFiles.writeFlag(debug, flag);
            Assert.True(changes.Take());
            Assert.True(sw.isOn);
            // Log writes the module name and text to the console, so Console.Out is swapped to
            // capture it and restored in finally even if Log throws.
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try { sw.Log("logged line"); } finally { Console.SetOut(console); }
            Assert.Contains("Mod logged line", output.ToString());

            SOLNOTECLicenseFiles.delete(debug, flag);
            Assert.False(changes.Take());
            // The cAll flag toggles the switch the same way as the assembly's own flag.
            SOLNOTECLicenseFiles.writeFlag(debug, SOLNOTECLicensePaths.cAll);
            Assert.True(changes.Take());
            SOLNOTECLicenseFiles.delete(debug, SOLNOTECLicensePaths.cAll);
            Assert.False(changes.Take());

            // After Dispose the watcher has stopped: a new flag brings no change during the 1.5
            // second wait and isOn stays false.
            sw.Dispose();
            SOLNOTECLicenseFiles.writeFlag(debug, flag);
            Thread.Sleep(1500);
            Assert.True(changes.Count == 0);
            Assert.False(sw.isOn);
            SOLNOTECLicenseFiles.delete(debug, flag);
        }

        /// <summary>
        /// Take hides the base method to wait at most 5000 ms and fail with a message instead of
        /// blocking indefinitely.
        /// </summary>
        class BlockingCollectionOf : System.Collections.Concurrent.BlockingCollection<bool>
        {
            public new bool Take()
            {
                Assert.True(TryTake(out bool value, 5000), "no change within 5 s");
                return value;
            }
        }
    }
}
