using System;
using System.Threading;

namespace SOLNOTEC.Support {
    // SOLNOTECTimer calls its action once after the given seconds, or every given seconds when it
    // repeats, until disposed.
    public class SOLNOTECTimer : IDisposable {
        private readonly Timer timer;
        private readonly Action action;
        private volatile bool disposed;

        // lowPriority marks work that may wait; the thread pool runs it either way.
        public SOLNOTECTimer(Action action, int seconds, bool repeat, bool lowPriority) {
            this.action = action;
            timer = new Timer(tick, null, seconds * 1000L, repeat ? seconds * 1000L : Timeout.Infinite);
        }

        private void tick(object state) {
            if (!disposed) {
                action?.Invoke();
            }
        }

        public void Dispose() {
            disposed = true;
            timer.Dispose();
        }
    }
}
