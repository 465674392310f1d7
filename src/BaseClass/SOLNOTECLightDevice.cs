namespace SOLNOTEC.BaseClass {
    // SOLNOTECLightDevice holds a light's power and level I (0..1). The setters do nothing here.
    public class SOLNOTECLightDevice : SOLNOTECBaseDevice {
        public bool isDimmable;
        public bool isOn;
        public double I;

        public virtual void setOn() {
        }

        public virtual void setOff() {
        }

        public virtual void setI() {
        }
    }
}
