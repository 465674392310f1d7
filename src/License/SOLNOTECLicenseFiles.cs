using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.License {
    // SOLNOTECLicenseFiles reads and writes the licensing folders through
    // SOLNOTECFile. An entry's file name carries key and sku and, when given,
    // id, version and bundle, separated by '~'. Failures go to onException.
    public static class SOLNOTECLicenseFiles {
        #region Public methods and properties

        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        // Make sure all folders exist.
        public static void ensureDirs() {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.ensureDirs"));
            try {
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cExtensions);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cForce);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cDebug);
            } catch (Exception e) {
                onException?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.ensureDirs"), e);
            }
        }

        // Delete every file in a folder.
        public static void clearFolder(string folder) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.clearFolder") + folder);
            try {
                foreach (string name in SOLNOTECFile.List(folder, SOLNOTECTrans.Class("SOLNOTECLicenseFiles.List"))) {
                    delete(folder, name);
                }
            } catch (Exception e) {
                onException?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.cannotClear"), e);
            }
        }

        // Build an entry's name, key~sku[~id[~version[~bundle]]]. The key goes
        // through fileKey; a bundle that is not known is left out.
        public static string entryName(string sku, string key, string id = "", string version = "", string bundle = "") {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.entryName") + sku + " " + id + " " + version + " " + bundle);
            return compose(fileKey(key), sku, id, version, bundle);
        }

        private static string compose(string key, string sku, string id, string version, string bundle) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.compose") + sku + " " + id + " " + version + " " + bundle);
            string head = string.Format(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.Head"), key, '~', sku);
            string idCode = fileId(id);
            string verCode = fileVersion(version);
            string bundleCode = isBundle(bundle) ? bundle : string.Empty;
            if (bundleCode != string.Empty) {
                return string.Format(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.BundleName"), new object[] { head, '~', idCode, '~', verCode, '~', bundleCode });
            }
            if (verCode != string.Empty) {
                return string.Format(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.IdName"), new object[] { head, '~', idCode, '~', verCode });
            }
            if (idCode != string.Empty) {
                return string.Format(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.Head"), head, '~', idCode);
            }
            return head;
        }

        // The version code: digits and full stops only, at most 16.
        public static string fileVersion(string version) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.fileVersion"));
            string code = string.Empty;
            string raw = (version ?? string.Empty).Trim();
            for (int i = 0; i < raw.Length; i++) {
                char ch = raw[i];
                if (code.Length == 16) {
                    break;
                }
                if (ch == '.' || (ch >= '0' && ch <= '9')) {
                    code += ch.ToString();
                }
            }
            return code;
        }

        // The id code, letters and digits only, at most 32: strips dashes
        // and spaces, so one number reads the same whatever its writing.
        public static string fileId(string id) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.fileId"));
            string code = string.Empty;
            string raw = (id ?? string.Empty).Trim();
            for (int i = 0; i < raw.Length; i++) {
                char ch = raw[i];
                if (code.Length == 32) {
                    break;
                }
                if ((ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z')) {
                    code += ch.ToString();
                }
            }
            return code;
        }

        // The key code: trimmed and upper-cased hex digits and dashes, at most 64;
        // cNoKey when empty, cBadKey when it holds anything else.
        public static string fileKey(string key) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.fileKey"));
            string trimmed = (key ?? string.Empty).Trim().ToUpper();
            if (trimmed == string.Empty) {
                return SOLNOTECLicensePaths.cNoKey;
            }
            if (trimmed.Length > 64) {
                return SOLNOTECLicensePaths.cBadKey;
            }
            foreach (char ch in trimmed) {
                if (ch != '-' && (ch < '0' || ch > '9') && (ch < 'A' || ch > 'F')) {
                    return SOLNOTECLicensePaths.cBadKey;
                }
            }
            return trimmed;
        }

        // Free entry name, carrying what licensing needs.
        public static string freeName(string sku, string id = "", string version = "") {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.freeName") + sku + " " + id + " " + version);
            return compose(SOLNOTECLicensePaths.cFreeKey, sku, id, version, string.Empty);
        }

        // true for the key-less free entry type.
        public static bool isFree(SkuKey sk) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.isFree") + sk.sku);
            return sk.isEntry && sk.key == SOLNOTECLicensePaths.cFreeKey;
        }

        // The site entry's name.
        public static string siteName(string key) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.siteName"));
            return entryName(SOLNOTECLicensePaths.cSiteSku, key, string.Empty, string.Empty, string.Empty);
        }

        // true for a known bundle code.
        public static bool isBundle(string bundle) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.isBundle") + bundle);
            return !string.IsNullOrEmpty(bundle) && Array.IndexOf(SOLNOTECLicensePaths.cBundles, bundle) >= 0;
        }

        // The sku a bundle code is carried as, or empty when it is not a bundle.
        public static string bundleSku(string bundle) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.bundleSku") + bundle);
            return isBundle(bundle) ? SOLNOTECLicensePaths.cBundlePrefix + bundle : string.Empty;
        }

        // The bundle code a sku carries, or empty when it is no bundle's sku.
        public static string bundleOfSku(string sku) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.bundleOfSku") + sku);
            foreach (string code in SOLNOTECLicensePaths.cBundles) {
                if (sku == SOLNOTECLicensePaths.cBundlePrefix + code) {
                    return code;
                }
            }
            return string.Empty;
        }

        // A bundle's entry name, under the bundle's sku.
        public static string bundleName(string bundle, string key) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.bundleName") + bundle);
            return entryName(bundleSku(bundle), key, string.Empty, string.Empty, string.Empty);
        }

        // Write an empty flag file if absent.
        public static void writeFlag(string folder, string name) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.writeFlag") + folder + " " + name);
            writeFlagFile(folder, name);
        }

        private static void writeFlagFile(string folder, string name) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.flagWrite") + folder + " " + name);
            try {
                if (SOLNOTECFile.Exists(folder, name)) {
                    return;
                }
                SOLNOTECFile.WriteAtomic(folder, name, string.Empty);
            } catch (Exception e) {
                onException?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.flagWrite"), e);
            }
        }

        // Delete a file; a failure goes to onException.
        public static void delete(string folder, string name) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.delete") + folder + " " + name);
            try {
                SOLNOTECFile.Delete(folder, name);
            } catch (Exception e) {
                onException?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.cannotDel"), e);
            }
        }

        // Parse a file name into its entry: two to five segments, key~sku, then
        // id, version and bundle when present. A NO-KEY key reads as empty. A name
        // of another shape is no entry; its sku is the whole name.
        public static SkuKey parse(string name) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.parse") + name);
            string[] parts = (name ?? string.Empty).Split(SOLNOTECLicensePaths.cSep);
            bool inform = parts.Length >= 2 && parts.Length <= 5;
            return new SkuKey {
                sku = inform ? parts[1] : (name ?? string.Empty),
                key = inform && parts[0] != SOLNOTECLicensePaths.cNoKey ? parts[0] : string.Empty,
                id = inform && parts.Length >= 3 ? parts[2] : string.Empty,
                version = inform && parts.Length >= 4 ? parts[3] : string.Empty,
                bundle = inform && parts.Length == 5 ? parts[4] : string.Empty,
                isEntry = inform
            };
        }

        // Every file in a folder, parsed. Empty when the folder cannot be read.
        public static List<SkuKey> list(string folder) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.list") + folder);
            List<SkuKey> result = new List<SkuKey>();
            try {
                foreach (string name in SOLNOTECFile.List(folder, SOLNOTECTrans.Class("SOLNOTECLicenseFiles.List"))) {
                    result.Add(parse(name));
                }
            } catch (Exception e) {
                onException?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.fileList"), e);
            }
            return result;
        }

        // The driver version from an assembly's information resource,
        // empty when the package does not carry one.
        public static string driverVersion(Assembly assembly) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.driverVersion"));
            Match m = Regex.Match(assemblyInfo(assembly), "PublicKeyToken:\\s*([0-9a-fA-F]+)");
            return m.Success ? m.Groups[1].Value : string.Empty;
        }

        // Whether a licence is required, from an assembly's information resource;
        // null when the package does not carry it.
        public static bool? licenseRequired(Assembly assembly) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.licenseRequired"));
            Match m = Regex.Match(assemblyInfo(assembly), "Copyright\\s*:\\s*True([A-Z]+)", RegexOptions.IgnoreCase);
            return m.Success ? string.Equals(m.Groups[1].Value, SOLNOTECTrans.Class("SOLNOTECLicenseFiles.True"), StringComparison.OrdinalIgnoreCase) : (bool?)null;
        }

        private static string assemblyInfo(Assembly b) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.AssemblyRead"));
            try {
                string suffix = b.GetName().Name + ".IAssemblyInfo.resources";
                foreach (string resource in b.GetManifestResourceNames()) {
                    if (resource.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) {
                        using (Stream stream = b.GetManifestResourceStream(resource)) {
                            using (StreamReader reader = new StreamReader(stream)) {
                                return reader.ReadToEnd();
                            }
                        }
                    }
                }
            } catch (Exception e) {
                onException?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.AssemblyRead"), e);
            }
            return string.Empty;
        }

        // true while the development flag file is in the root folder.
        public static bool isDevelopment() {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.development"));
            try {
                return SOLNOTECFile.Exists(SOLNOTECLicensePaths.cRoot, SOLNOTECLicensePaths.cDevelopment);
            } catch (Exception e) {
                onException?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.development"), e);
            }
            return false;
        }

        // true when the folder holds a flag for the sku or for ALL.
        public static bool flagExists(string folder, string sku) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.existFlag") + folder + " " + sku);
            try {
                if (SOLNOTECFile.Exists(folder, sku)) {
                    return true;
                }
                if (SOLNOTECFile.Exists(folder, SOLNOTECLicensePaths.cAll)) {
                    return true;
                }
            } catch (Exception e) {
                onException?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseFiles.leFlagException"), e);
            }
            return false;
        }

        #endregion
    }
}
