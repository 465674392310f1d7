/*
 * Runs onTimedout on a timer thread every given number of seconds; anything it throws goes to
 * onException rather than escaping the timer callback.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support {
    // SOLNOTECPolling calls onTimedout every given number of seconds until disposed.
    public class SOLNOTECPolling : IDisposable {
        private Timer timer;
        private volatile bool disposed;

        public bool lowPriority;
        public Action<string, Exception> onException;
        public Action onTimedout;

        public void Start(int seconds) {
            // Calling Start again replaces the running timer.
            timer?.Dispose();
            timer = new Timer(tick, null, seconds * 1000, seconds * 1000);
        }

        private void tick(object state) {
            if (disposed) {
                return;
            }
            try {
                onTimedout?.Invoke();
            } catch (Exception e) {
                onException?.Invoke("SOLNOTECPolling", e);
            }
        }

        public void Dispose() {
            // A tick already under way sees the volatile flag and returns.
            disposed = true;
            timer?.Dispose();
        }
    }
}
