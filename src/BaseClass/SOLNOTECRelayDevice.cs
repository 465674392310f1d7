namespace SOLNOTEC.BaseClass {
    // SOLNOTECRelayDevice holds a relay's state. The setters do nothing here.
    public class SOLNOTECRelayDevice : SOLNOTECBaseDevice {
        public bool isOn;

        public virtual void setOn() {
        }

        public virtual void setOff() {
        }
    }
}
