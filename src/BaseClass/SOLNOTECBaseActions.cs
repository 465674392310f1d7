using System;

namespace SOLNOTEC.BaseClass {
    // SOLNOTECBaseActions holds the callbacks and link state of a driver that brings devices in.
    public class SOLNOTECBaseActions {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onBegin;
        public Action onEnd;
        public Action<string> onError;
        public Action onInvalidToken;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;

        public bool isLinked;
        public bool isOnline;

        public virtual void Dispose() {
        }
    }
}
