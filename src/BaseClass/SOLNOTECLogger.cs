using System;

namespace SOLNOTEC.BaseClass {
    // SOLNOTECLogger hands each logged message to displayMessage while it is started.
    public class SOLNOTECLogger {
        private volatile bool started;

        public Action<string> displayMessage;

        public void Start() {
            started = true;
        }

        public void Stop() {
            started = false;
        }

        public void Log(string message) {
            if (started) {
                displayMessage?.Invoke(message);
            }
        }
    }
}
