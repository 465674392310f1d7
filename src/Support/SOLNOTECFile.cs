using System.Collections.Generic;
using System.IO;

namespace SOLNOTEC.Support {
    // SOLNOTECFile works on files of a folder by name. Failures throw to the caller.
    public static class SOLNOTECFile {
        public static void EnsureDirectory(string path) {
            Directory.CreateDirectory(path);
        }

        // The names of every file in the folder; label only names the listing for the log.
        public static List<string> List(string folder, string label) {
            List<string> names = new List<string>();
            foreach (string path in Directory.GetFiles(folder)) {
                names.Add(Path.GetFileName(path));
            }
            return names;
        }

        public static bool Exists(string folder, string name) {
            return File.Exists(Path.Combine(folder, name));
        }

        // Writes a temporary file beside the target, then moves it into place.
        public static void WriteAtomic(string folder, string name, string text) {
            string target = Path.Combine(folder, name);
            string temporary = target + ".tmp";
            File.WriteAllText(temporary, text);
            File.Move(temporary, target, true);
        }

        public static void Delete(string folder, string name) {
            File.Delete(Path.Combine(folder, name));
        }
    }
}
