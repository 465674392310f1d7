using System.Security.Cryptography;
using System.Text;

namespace SOLNOTEC.Support {
    // CPLLCMD5 gives the MD5 of a byte array as hex.
    public static class CPLLCMD5 {
        public static string computeHex(byte[] data, bool upper) {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in MD5.HashData(data)) {
                sb.Append(b.ToString(upper ? "X2" : "x2"));
            }
            return sb.ToString();
        }
    }
}
