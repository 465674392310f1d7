namespace SOLNOTEC.BaseClass {
    // SOLNOTECFanDevice holds a fan's power, speed and move state. The setters do nothing here.
    public class SOLNOTECFanDevice : SOLNOTECBaseDevice {
        public bool hasSetSpeed;
        public bool isOn;
        public SOLNOTECFanSpeed speed = new SOLNOTECFanSpeed();
        public SOLNOTECMoveState state;

        public virtual void setOpen() {
        }

        public virtual void setClose() {
        }

        public virtual void setFanSpeed(long value) {
        }
    }
}
