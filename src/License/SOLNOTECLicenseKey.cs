using System;
using System.Text;
using Crestron.SimplSharp;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.License {
    // SOLNOTECLicenseKey gives this control system's MAC address and a driver's
    // licence key for it. The public methods do not throw.
    public static class SOLNOTECLicenseKey {
        #region Public methods and properties

        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        // Upper-case MAC address of the first adapter, or empty when the system
        // knows no address.
        public static string MAC() {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseKey.MAC"));
            try {
                string address = (CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0) ?? string.Empty).Trim().ToUpperInvariant();
                if (address == string.Empty) {
                    onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseKey.MAC.Blank"));
                }
                return address;
            } catch (Exception e) {
                onException?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseKey.MAC"), e);
                return string.Empty;
            }
        }

        // The licence key: the upper-case MD5 hex of the UTF-16 text of the
        // upper-cased dll and mac, cut into groups with dashes. Empty on failure.
        public static string getKey(string dll, string mac) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseKey.getKey") + dll);
            try {
                return format(hash(dll, mac));
            } catch (Exception e) {
                onException?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseKey.getSkuKey"), e);
            }
            return string.Empty;
        }

        private static string hash(string dll, string mac) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseKey.MD5s") + dll);
            string raw = dll.ToUpperInvariant() + SOLNOTECTrans.Class("SOLNOTECLicenseKey.Plus") + mac.ToUpperInvariant();
            Encoder enc = Encoding.Unicode.GetEncoder();
            byte[] utf16 = new byte[raw.Length * 2];
            enc.GetBytes(raw.ToCharArray(), 0, raw.Length, utf16, 0, true);
            return CPLLCMD5.computeHex(utf16, true);
        }

        private static string format(string token) {
            onConsole?.Invoke(SOLNOTECTrans.Class("SOLNOTECLicenseKey.format"));
            // Seven groups of four characters, joined by dashes.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 28; i += 4) {
                int j = 0;
                for (j = i; j < 4 + i; j++) {
                    sb.Append(token[j]);
                }
                if (j == 28) {
                    break;
                }
                sb.Append('-');
            }
            return sb.ToString();
        }

        #endregion
    }
}
