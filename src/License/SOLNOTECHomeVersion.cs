using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.License {
    // SOLNOTECHomeVersion reads the control system's home page version from the
    // output of a console command.
    public static class SOLNOTECHomeVersion {
        #region Fields

        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        private static string versionText = string.Empty;
        private static int homeMajor;
        private static int homeMinor;
        private static int attempts;
        private static int lastAttempt;
        private static readonly object sync = new object();

        #endregion

        #region Public methods and properties

        public static string version() {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECHomeVersion.version"));
            lock (sync) {
                read();
                return versionText;
            }
        }

        public static bool atLeast(int major, int minor, bool unknown = false) {
            onConsole?.Invoke(string.Format(SOLNOTECTrans.Class("SOLNOTECHomeVersion.atLeast"), major, minor));
            lock (sync) {
                read();
                // Not read: the caller says which way that cuts.
                return versionText == string.Empty ? unknown : homeMajor > major || (homeMajor == major && homeMinor >= minor);
            }
        }

        #endregion

        #region Private methods

        // Read once, retry a few times every so often.
        private static void read() {
            if (versionText != string.Empty) {
                return;
            }
            // After three tries, try at most once a minute.
            if (attempts >= 3 && Environment.TickCount - lastAttempt < 60000) {
                return;
            }
            attempts++;
            lastAttempt = Environment.TickCount;
            onConsole?.Invoke(string.Format(SOLNOTECTrans.Class("SOLNOTECHomeVersion.read"), attempts));
            try {
                string page = string.Empty;
                // The command reports success against an interpreter
                // not yet up, the text decides.
                bool success = CrestronConsole.SendControlSystemCommand(SOLNOTECTrans.Class("SOLNOTECHomeVersion.LogoutPage"), ref page);
                Match m = stamp(page);
                onConsole?.Invoke(string.Format(SOLNOTECTrans.Class("SOLNOTECHomeVersion.outcome"), success, m.Success));
                if (!m.Success) {
                    return;
                }
                homeMajor = int.Parse(m.Groups[2].Value);
                homeMinor = int.Parse(m.Groups[3].Value);
                versionText = m.Groups[1].Value;
            } catch (Exception e) {
                onException?.Invoke(SOLNOTECTrans.Class("SOLNOTECHomeVersion.readFailed"), e);
            }
        }

        // The version stamp, under either of its names.
        private static Match stamp(string page) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECHomeVersion.stamp"));
            Match m = Match.Empty;
            foreach (string name in new[] { "app_paths", "paths" }) {
                m = Regex.Match(page ?? string.Empty, Regex.Escape(name) + "=/keep/UI(\\d+)_(\\d+)_(\\d+)/");
                if (m.Success) {
                    break;
                }
            }
            return m;
        }

        #endregion
    }
}
