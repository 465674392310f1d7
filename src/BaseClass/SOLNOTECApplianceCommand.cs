namespace SOLNOTEC.BaseClass {
    // SOLNOTECApplianceCommand is one command an appliance takes.
    public class SOLNOTECApplianceCommand {
        public string id;
        public string name;
    }
}
