using System.Collections.Generic;

namespace SOLNOTEC.BaseClass {
    // SOLNOTECApplianceMode is one setting of an appliance chosen from a list.
    public class SOLNOTECApplianceMode {
        public string id;
        public string name;
        public List<string> choices = new List<string>();
        public string value;

        // "Spin Speed Medium": the name and the current choice.
        public override string ToString() {
            return name + " " + value;
        }
    }
}
