namespace SOLNOTEC.BaseClass {
    // SOLNOTECApplianceSetting is one on/off or numeric setting of an appliance.
    public class SOLNOTECApplianceSetting {
        public string id;
        public string name;
        public bool isNumber;
        public double min;
        public double max;
        public double step;
        public string units;
        public bool isOn;
        public double value;

        // "Temperature 30°C" for a number, "Power on" for a switch.
        public override string ToString() {
            return isNumber ? name + " " + value + units : name + " " + (isOn ? "on" : "off");
        }
    }
}
