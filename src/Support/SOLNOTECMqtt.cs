/*
 * Speaks MQTT 3.1.1 framing over bytes the owner carries. Outgoing packets are built as a type
 * byte, an encoded remaining length and a body, then handed to the send delegate; until
 * LinkTransport supplies it, send is null and packets go nowhere. Incoming chunks are buffered in
 * pending until whole packets can be cut off and handled. The owner calls transportOpened on each
 * new connection, transportReceived for every chunk and transportClosed when the link ends. The
 * waiting flag ties the keep-alive timer to receiving: CONNECT and each PINGREQ set it, and any
 * received bytes clear it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support {
    // SOLNOTECMqtt is an MQTT 3.1.1 client over a transport it is handed: bytes go out through
    // the send delegate, and the owner reports the transport opening, receiving and closing.
    // While open it sends a PINGREQ every keepAlive seconds; when the broker has sent nothing
    // since the last CONNECT or PINGREQ by the next tick, it calls the reconnect delegate.
    public class SOLNOTECMqtt : IDisposable {
        private readonly object sync = new object();
        private readonly List<byte> pending = new List<byte>();
        private Action<byte[]> send;
        private Action reconnect;
        private Timer ping;
        private bool waiting;
        private bool disposed;
        /// <summary>
        /// Counter behind packet identifiers; only SUBSCRIBE draws from it here.
        /// </summary>
        private int packetId;

        public string clientId = string.Empty;
        public bool cleanSession = true;
        public int keepAlive = 60;
        public bool isReady { get; private set; }
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onReady;
        public Action<string, string> onMessage;
        public Action<string> onRefused;
        public Action onClosed;

        public void LinkTransport(Action<byte[]> send, Action reconnect) {
            this.send = send;
            this.reconnect = reconnect;
        }

        // Sends CONNECT and starts the keep-alive ticks.
        public void transportOpened() {
            lock (sync) {
                if (disposed) {
                    return;
                }
                // A new connection starts with no leftover partial packet and is not ready until
                // CONNACK; waiting is set so a broker that never answers CONNECT is caught on the
                // first tick.
                pending.Clear();
                isReady = false;
                waiting = true;
                ping?.Dispose();
                // The period is keepAlive seconds, e.g. 60 gives the first tick after 60 s; with
                // keepAlive 0 there are no ticks and no silence check.
                ping = keepAlive > 0 ? new Timer(tick, null, keepAlive * 1000, keepAlive * 1000) : null;
            }
            onConsole?.Invoke("SOLNOTECMqtt CONNECT " + clientId);
            MemoryStream body = new MemoryStream();
            text(body, "MQTT");
            // Protocol level 4 means 3.1.1; the flag byte sets only clean session (0x02), with no
            // will, user name or password, and keep-alive follows as two bytes, high byte first.
            body.WriteByte(4);
            body.WriteByte((byte)(cleanSession ? 0x02 : 0x00));
            body.WriteByte((byte)(keepAlive >> 8));
            body.WriteByte((byte)keepAlive);
            text(body, clientId ?? string.Empty);
            transmit(0x10, body);
        }

        public void transportReceived(byte[] bytes) {
            List<byte[]> packets = new List<byte[]>();
            lock (sync) {
                if (disposed) {
                    return;
                }
                // Any bytes from the broker count as an answer, so the next tick sends a PINGREQ
                // instead of reconnecting.
                waiting = false;
                pending.AddRange(bytes);
                // A packet is a type byte, a remaining length of 1 to 4 bytes (7 bits each, high
                // bit for "more") and that many bytes.
                while (pending.Count >= 2) {
                    int length = 0, shift = 0, at = 1;
                    bool whole = false;
                    while (at < pending.Count && at <= 4) {
                        byte b = pending[at++];
                        length |= (b & 0x7F) << shift;
                        shift += 7;
                        if ((b & 0x80) == 0) {
                            whole = true;
                            break;
                        }
                    }
                    // Example: pending 0x30 0xC1 0x02 decodes length 0x41 + (2 << 7) = 321 with at
                    // = 3, so the packet is cut once 324 bytes are buffered; with fewer,
                    // everything stays in pending for the next chunk.
                    if (!whole || pending.Count < at + length) {
                        break;
                    }
                    packets.Add(pending.GetRange(0, at + length).ToArray());
                    pending.RemoveRange(0, at + length);
                }
            }
            // Packets are handled outside the lock, and a throwing packet is reported by its type
            // number without stopping the rest.
            foreach (byte[] packet in packets) {
                try {
                    handle(packet);
                } catch (Exception e) {
                    onException?.Invoke("SOLNOTECMqtt packet " + (packet[0] >> 4), e);
                }
            }
        }

        public void transportClosed(string reason) {
            lock (sync) {
                // State is reset even after Dispose, but console and onClosed are raised only
                // while not disposed.
                isReady = false;
                ping?.Dispose();
                ping = null;
                pending.Clear();
                if (disposed) {
                    return;
                }
            }
            onConsole?.Invoke("SOLNOTECMqtt closed: " + reason);
            onClosed?.Invoke();
        }

        public void Subscribe(string topic, int qos) {
            onConsole?.Invoke("SOLNOTECMqtt SUBSCRIBE " + topic + " " + qos);
            MemoryStream body = new MemoryStream();
            id(body);
            text(body, topic);
            // Requested QoS byte; type 0x82 carries the flag bits 0010 that SUBSCRIBE requires.
            body.WriteByte((byte)qos);
            transmit(0x82, body);
        }

        // Stops the ticks and, while ready, says DISCONNECT to the broker.
        public void Dispose() {
            bool ready;
            lock (sync) {
                if (disposed) {
                    return;
                }
                disposed = true;
                ready = isReady;
                isReady = false;
                ping?.Dispose();
                ping = null;
            }
            // transmit does not check disposed, so DISCONNECT still goes out after the flag is
            // set.
            if (ready) {
                transmit(0xE0, new MemoryStream());
            }
        }

        private void handle(byte[] packet) {
            int at = 1;
            // Skips the remaining-length bytes so at points at the variable header.
            while ((packet[at++] & 0x80) != 0) {
            }
            switch (packet[0] >> 4) {
                case 2:
                    // CONNACK: session present, return code.
                    int code = packet[at + 1];
                    if (code == 0) {
                        lock (sync) {
                            isReady = !disposed;
                        }
                        onConsole?.Invoke("SOLNOTECMqtt ready");
                        onReady?.Invoke();
                    } else {
                        string[] reasons = { "", "unacceptable protocol version", "identifier rejected", "server unavailable", "bad user name or password", "not authorized" };
                        // Codes 1 to 5 map to the reasons table; any higher code is reported by
                        // number.
                        onRefused?.Invoke(code < reasons.Length ? reasons[code] : "refused with code " + code);
                    }
                    break;
                case 3:
                    // PUBLISH: topic, a packet id when QoS is above 0 (QoS 1 is acknowledged with
                    // PUBACK; subscriptions ask for no more than 1), then the payload.
                    int qos = (packet[0] >> 1) & 3;
                    // Topic length is two bytes, high first, e.g. 0x00 0x05 gives a five-byte
                    // topic starting at at + 2.
                    int size = (packet[at] << 8) | packet[at + 1];
                    string topic = Encoding.UTF8.GetString(packet, at + 2, size);
                    at += 2 + size;
                    if (qos > 0) {
                        if (qos == 1) {
                            // PUBACK echoes the two packet identifier bytes of the received
                            // message.
                            transmit(0x40, new MemoryStream(new byte[] { packet[at], packet[at + 1] }));
                        }
                        at += 2;
                    }
                    // The payload is whatever remains of the packet, decoded as UTF-8.
                    onMessage?.Invoke(topic, Encoding.UTF8.GetString(packet, at, packet.Length - at));
                    break;
                case 9:
                    // The last byte is the return code granted for the single topic each SUBSCRIBE
                    // here carries.
                    onConsole?.Invoke("SOLNOTECMqtt SUBACK " + packet[packet.Length - 1]);
                    break;
            }
        }

        private void tick(object state) {
            bool silent;
            lock (sync) {
                if (disposed || ping == null) {
                    return;
                }
                // If nothing arrived since the last CONNECT or PINGREQ, waiting is still true:
                // e.g. with keepAlive 60, a PINGREQ sent at 60 s and no reply means the tick at
                // 120 s reconnects.
                silent = waiting;
                if (silent) {
                    // One call per silence; the next transportOpened starts the ticks again.
                    ping.Dispose();
                    ping = null;
                } else {
                    waiting = true;
                }
            }
            if (silent) {
                onConsole?.Invoke("SOLNOTECMqtt broker silent");
                try {
                    reconnect?.Invoke();
                } catch (Exception e) {
                    onException?.Invoke("SOLNOTECMqtt reconnect", e);
                }
            } else {
                // PINGREQ: a type byte with zero remaining length.
                transmit(0xC0, new MemoryStream());
            }
        }

        private void id(MemoryStream body) {
            // Identifiers stay within 1 to 65535 since 0 is not allowed: a counter of 65535 gives
            // 65535 % 65535 + 1 = 1.
            int next = Interlocked.Increment(ref packetId) % 0xFFFF + 1;
            body.WriteByte((byte)(next >> 8));
            body.WriteByte((byte)next);
        }

        private static void text(MemoryStream body, string value) {
            // An MQTT string: a two-byte big-endian length, then the UTF-8 bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            body.WriteByte((byte)(bytes.Length >> 8));
            body.WriteByte((byte)bytes.Length);
            body.Write(bytes, 0, bytes.Length);
        }

        // Sends one packet: the type byte, the remaining length and the body.
        private void transmit(byte type, MemoryStream body) {
            MemoryStream packet = new MemoryStream();
            packet.WriteByte(type);
            long length = body.Length;
            do {
                byte b = (byte)(length & 0x7F);
                length >>= 7;
                // Example: a 321-byte body writes 0xC1 (65 with the more bit) then 0x02; an empty
                // body writes a single 0x00.
                packet.WriteByte((byte)(length > 0 ? b | 0x80 : b));
            } while (length > 0);
            body.WriteTo(packet);
            try {
                send?.Invoke(packet.ToArray());
            } catch (Exception e) {
                onException?.Invoke("SOLNOTECMqtt send", e);
            }
        }
    }
}
