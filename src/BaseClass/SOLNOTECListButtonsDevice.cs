using System.Collections.Generic;

namespace SOLNOTEC.BaseClass {
    // SOLNOTECListButtonsDevice is a device shown as a list of buttons; press does nothing here.
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice {
        public List<string> buttons = new List<string>();

        public virtual void press(string button) {
        }
    }
}
