/*
 * Tracks whether one named file exists in a folder and reports each change through onChanged.
 * Start takes a first reading, then a once-a-second poll and, when the folder exists, a watcher
 * filtered on the name both call check. Only check compares and updates isSet, and it does so
 * under sync. Dispose sets disposed under the same lock, so any check that runs after it returns
 * without reporting.
 */
using System;
using System.IO;

namespace SOLNOTEC.Support {
    // SOLNOTECFileFlag watches whether a flag file exists in a folder and calls onChanged
    // when that changes. It checks once a second, and at once on a change the folder reports.
    public class SOLNOTECFileFlag : IDisposable {
        private readonly string folder;
        private readonly string name;
        private readonly object sync = new object();
        private FileSystemWatcher watcher;
        private SOLNOTECPolling polling;
        private bool disposed;

        public Action<string, Exception> onException;
        public Action<bool> onChanged;

        public SOLNOTECFileFlag(string folder, string name) {
            this.folder = folder;
            this.name = name;
        }

        public bool isSet { get; private set; }

        public void Start() {
            try {
                // Only a present flag is reported at start; an absent one stays silent because
                // isSet is already false.
                isSet = SOLNOTECFile.Exists(folder, name);
                if (isSet) {
                    onChanged?.Invoke(true);
                }
                polling = new SOLNOTECPolling { onTimedout = check, onException = onException };
                polling.Start(1);
                if (Directory.Exists(folder)) {
                    watcher = new FileSystemWatcher(folder, name);
                    watcher.Created += (s, e) => check();
                    watcher.Deleted += (s, e) => check();
                    watcher.Renamed += (s, e) => check();
                    // The watcher only speeds detection up; the poll alone still catches every
                    // change within a second.
                    watcher.EnableRaisingEvents = true;
                }
            } catch (Exception e) {
                onException?.Invoke("SOLNOTECFileFlag " + name, e);
            }
        }

        private void check() {
            bool now;
            lock (sync) {
                if (disposed) {
                    return;
                }
                now = SOLNOTECFile.Exists(folder, name);
                // Watcher and poll may both fire for one change; the comparison makes the second
                // call a no-op.
                if (now == isSet) {
                    return;
                }
                isSet = now;
            }
            // Raised outside the lock so a slow handler does not block the other caller of check.
            onChanged?.Invoke(now);
        }

        public void Dispose() {
            lock (sync) {
                disposed = true;
            }
            polling?.Dispose();
            watcher?.Dispose();
        }
    }
}
