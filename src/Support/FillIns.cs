using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Support {
    // FillIns reads the parameters a driver's package supplies beside its assembly: a JSON object
    // in a file named after the module, e.g. LGThinQ.json holding {"host": "http://127.0.0.1:5000"}.
    public class FillIns {
        private readonly JObject parameters;

        public FillIns(Assembly assembly, string module) {
            string path = Path.Combine(Path.GetDirectoryName(assembly.Location) ?? string.Empty, module + ".json");
            if (File.Exists(path)) {
                parameters = JObject.Parse(File.ReadAllText(path));
            }
        }

        // The parameter's text, or value when the package does not supply it.
        public string getParameter(string key, string value) {
            return (string)parameters?[key] ?? value;
        }
    }
}
