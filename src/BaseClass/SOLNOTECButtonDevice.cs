namespace SOLNOTEC.BaseClass {
    // SOLNOTECButtonDevice is a device shown as a button.
    public class SOLNOTECButtonDevice : SOLNOTECBaseDevice {
    }
}
