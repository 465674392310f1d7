using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace SOLNOTEC.Support {
    // SOLNOTECTcp is a TCP client, optionally over TLS, that hands each received chunk to onRx.
    // Every Link starts a new attempt; an attempt that is no longer the current one (a later
    // Link, UnLink or Dispose) closes what it opened and raises nothing. With autoReconnect a
    // failed connect, a refused handshake or a dropped link is tried again after reconnectDelay
    // seconds.
    public class SOLNOTECTcp : IDisposable {
        private readonly object sync = new object();
        private string host;
        private int port;
        private int attempt;
        private bool disposed;
        private TcpClient client;
        private Stream stream;
        private Timer retry;

        public bool useTls;
        public string tlsHost;
        public X509Certificate2 tlsCertificate;
        public bool autoReconnect;
        public int reconnectDelay = 5;
        public int connectTimeout = 10;
        public bool traceRx;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<Exception> onTlsFailed;
        public Action onConnected;
        public Action<byte[]> onRx;
        public Action onDisconnected;

        // Connects to host and port, on the calling thread when wait is set and on a pool thread
        // otherwise. An open link is closed first.
        public void Link(string host, int port, bool wait) {
            int current;
            bool dropped;
            lock (sync) {
                if (disposed) {
                    return;
                }
                dropped = close();
                this.host = host;
                this.port = port;
                current = ++attempt;
            }
            if (dropped) {
                onDisconnected?.Invoke();
            }
            if (wait) {
                open(current);
            } else {
                ThreadPool.QueueUserWorkItem(delegate (object state) { open(current); });
            }
        }

        // Closes the link and stops reconnecting until the next Link.
        public void UnLink() {
            bool dropped;
            lock (sync) {
                attempt += 1;
                dropped = close();
            }
            onConsole?.Invoke("SOLNOTECTcp UnLink " + host);
            if (dropped) {
                onDisconnected?.Invoke();
            }
        }

        public void TxSend(byte[] bytes) {
            Stream s = stream;
            if (s == null) {
                onConsole?.Invoke("SOLNOTECTcp TxSend with no link");
                return;
            }
            try {
                lock (s) {
                    s.Write(bytes, 0, bytes.Length);
                    s.Flush();
                }
            } catch (Exception e) {
                // The reader sees the same fault and reports the drop.
                onException?.Invoke("SOLNOTECTcp TxSend", e);
            }
        }

        public void Dispose() {
            lock (sync) {
                disposed = true;
                attempt += 1;
                close();
            }
        }

        // Closes the open link and any pending retry; true when a link was open. Callers hold sync.
        private bool close() {
            retry?.Dispose();
            retry = null;
            bool open = client != null;
            stream?.Dispose();
            client?.Dispose();
            stream = null;
            client = null;
            return open;
        }

        private bool isCurrent(int current) {
            lock (sync) {
                return current == attempt && !disposed;
            }
        }

        private void open(int current) {
            TcpClient tcp = new TcpClient();
            Stream s = null;
            bool connected = false;
            try {
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(connectTimeout > 0 ? connectTimeout : 10))) {
                    onConsole?.Invoke("SOLNOTECTcp connecting " + host + ":" + port);
                    tcp.ConnectAsync(host, port, timeout.Token).AsTask().GetAwaiter().GetResult();
                    connected = true;
                    s = tcp.GetStream();
                    if (useTls) {
                        SslStream ssl = new SslStream(s, false);
                        s = ssl;
                        SslClientAuthenticationOptions options = new SslClientAuthenticationOptions { TargetHost = string.IsNullOrEmpty(tlsHost) ? host : tlsHost };
                        if (tlsCertificate != null) {
                            options.ClientCertificates = new X509CertificateCollection { tlsCertificate };
                        }
                        ssl.AuthenticateAsClientAsync(options, timeout.Token).GetAwaiter().GetResult();
                    }
                }
            } catch (Exception e) {
                s?.Dispose();
                tcp.Dispose();
                if (!isCurrent(current)) {
                    return;
                }
                onException?.Invoke("SOLNOTECTcp connect " + host + ":" + port, e);
                if (connected && useTls) {
                    onTlsFailed?.Invoke(e);
                }
                later(current);
                return;
            }
            lock (sync) {
                if (current != attempt || disposed) {
                    s.Dispose();
                    tcp.Dispose();
                    return;
                }
                client = tcp;
                stream = s;
            }
            onConsole?.Invoke("SOLNOTECTcp connected " + host + ":" + port);
            onConnected?.Invoke();
            Thread reader = new Thread(() => read(current, s)) { IsBackground = true, Name = "SOLNOTECTcp " + host };
            reader.Start();
        }

        // Hands received chunks to onRx until the link ends. On TLS, a link that ends before any
        // byte came is a refused handshake: with TLS 1.3 the server checks the client certificate
        // after the client's side of the handshake is done, and a refusal just closes the link.
        private void read(int current, Stream s) {
            byte[] buffer = new byte[8192];
            long total = 0;
            Exception fault = null;
            try {
                int count;
                while ((count = s.Read(buffer, 0, buffer.Length)) > 0) {
                    total += count;
                    byte[] chunk = new byte[count];
                    Array.Copy(buffer, chunk, count);
                    if (traceRx) {
                        onConsole?.Invoke("SOLNOTECTcp rx " + BitConverter.ToString(chunk));
                    }
                    onRx?.Invoke(chunk);
                }
            } catch (Exception e) {
                fault = e;
            }
            lock (sync) {
                if (current != attempt || disposed) {
                    return;
                }
                close();
            }
            onConsole?.Invoke("SOLNOTECTcp link went away " + host + (fault == null ? "" : ": " + fault.Message));
            if (useTls && total == 0) {
                onTlsFailed?.Invoke(fault ?? new AuthenticationException("the server closed the link before it answered"));
            }
            onDisconnected?.Invoke();
            later(current);
        }

        private void later(int current) {
            lock (sync) {
                if (!autoReconnect || current != attempt || disposed) {
                    return;
                }
                onConsole?.Invoke("SOLNOTECTcp reconnect in " + reconnectDelay + "s");
                retry?.Dispose();
                retry = new Timer(delegate (object state) {
                    int next;
                    lock (sync) {
                        if (current != attempt || disposed) {
                            return;
                        }
                        next = ++attempt;
                    }
                    open(next);
                }, null, Math.Max(0, reconnectDelay) * 1000, Timeout.Infinite);
            }
        }
    }
}
