using System.Collections.Generic;

namespace SOLNOTEC.BaseClass {
    // SOLNOTECHVACDevice holds an air conditioner's power, mode, set point and room temperature.
    // The setters do nothing here.
    public class SOLNOTECHVACDevice : SOLNOTECBaseDevice {
        public bool isCelsius;
        public bool isOn;
        public string mode;
        public List<string> modes = new List<string>();
        public double setPoint;
        public double setPointMin;
        public double setPointMax;
        public double setPointStep;
        public double temperature;

        public virtual void setPower(bool on) {
        }

        public virtual void setMode(string mode) {
        }

        public virtual void setSetPoint(double value) {
        }
    }
}
