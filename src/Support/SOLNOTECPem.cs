using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SOLNOTEC.Support {
    // SOLNOTECPem makes a key and a certificate request as PEM, reads the bytes of a PEM block,
    // and joins a certificate PEM with its key PEM into a certificate TLS can present.
    public static class SOLNOTECPem {
        // Joins the certificate and its private key. The pair is exported and loaded again as
        // PKCS#12, so the key is a stored one that SslStream can use as a client certificate on
        // Linux. Null when either does not read.
        public static X509Certificate2 certificate(string certPem, string keyPem, Action<string> console, Action<string, Exception> exception) {
            try {
                using (X509Certificate2 joined = X509Certificate2.CreateFromPem(certPem, keyPem)) {
                    X509Certificate2 stored = X509CertificateLoader.LoadPkcs12(joined.Export(X509ContentType.Pkcs12), null);
                    console?.Invoke("SOLNOTECPem certificate " + stored.Subject + " until " + stored.NotAfter.ToString("u"));
                    return stored;
                }
            } catch (Exception e) {
                exception?.Invoke("SOLNOTECPem certificate", e);
                return null;
            }
        }

        // Makes an RSA key of the given size and a PKCS#10 request for CN=commonName, signed with
        // SHA-256; both come back as PEM. False when either cannot be made.
        public static bool csr(string commonName, out string csr, out string key, int bits, Action<string> console, Action<string, Exception> exception) {
            csr = string.Empty;
            key = string.Empty;
            try {
                using (RSA rsa = RSA.Create(bits)) {
                    CertificateRequest request = new CertificateRequest(new X500DistinguishedName("CN=" + commonName), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    csr = request.CreateSigningRequestPem();
                    key = rsa.ExportPkcs8PrivateKeyPem();
                }
                console?.Invoke("SOLNOTECPem csr " + commonName + " " + bits);
                return true;
            } catch (Exception e) {
                exception?.Invoke("SOLNOTECPem csr", e);
                csr = string.Empty;
                key = string.Empty;
                return false;
            }
        }

        // The bytes of the first PEM block with the given label, or null when there is none.
        public static byte[] der(string pem, string label) {
            ReadOnlySpan<char> rest = (pem ?? string.Empty).AsSpan();
            PemFields fields;
            while (PemEncoding.TryFind(rest, out fields)) {
                if (rest[fields.Label].SequenceEqual(label.AsSpan())) {
                    return Convert.FromBase64String(rest[fields.Base64Data].ToString());
                }
                rest = rest.Slice(fields.Location.End.GetOffset(rest.Length));
            }
            return null;
        }
    }
}
