// Stand-in for the LG ThinQ cloud, which is not here: its push side. /route names an MQTT broker
// over TLS on this machine (MQTTnet.Server, server certificate for localhost); /client/mqtt/bless
// signs the client's CSR with the stand-in's own authority (ca/), and the broker accepts only
// client certificates that authority signed and that were not refused since. State changes go out
// on the account's topic as "D" reports; the play calls below send alerts and notices, stop and
// start the broker and refuse the certificates issued so far.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LGThinQCloud
{
    public partial class CloudServer
    {
        static readonly string authorityFolder = Path.Combine(AppContext.BaseDirectory, "ca");
        readonly object pushLock = new object();
        readonly HashSet<string> subscriptions = new HashSet<string>();
        readonly HashSet<string> issued = new HashSet<string>();
        readonly HashSet<string> refusedSerials = new HashSet<string>();
        X509Certificate2 authority;
        X509Certificate2 brokerCertificate;
        MqttServer broker;
        int brokerPort;

        /// <summary>The account's topic that reports are published on.</summary>
        public readonly string Topic = "app/clients/" + Guid.NewGuid().ToString("N") + "/push";
        /// <summary>How many certificates /client/mqtt/bless signed.</summary>
        public int Blessed;
        /// <summary>What the push side saw, in order: "push/{id}" and "event/{id}" for each
        /// subscription asked for, "certificate {serial}" for each client certificate the broker
        /// took, "subscribed {topic}" and "disconnected {clientId} {Clean|NotClean}".</summary>
        public readonly ConcurrentQueue<string> PushLog = new ConcurrentQueue<string>();

        partial void mapPush()
        {
            if (!withPush) return;
            Map("GET", "/route", (m, body) => (200, new JObject { ["mqttServer"] = "mqtts://localhost:" + brokerPort }));
            Map("POST", "/client/route", (m, body) => (200, new JObject()));
            Map("POST", "/client/mqtt/bless", (m, body) => bless(body));
            Map("POST", "/push", (m, body) => (200, new JObject()));
            Map("POST", "/(push|event)/([^/]+)/subscribe", (m, body) =>
            {
                string key = m.Groups[1].Value + "/" + m.Groups[2].Value;
                PushLog.Enqueue(key);
                lock (pushLock)
                {
                    if (!subscriptions.Add(key)) return Error(409, "DUPLICATED", "already subscribed: " + key);
                }
                return (200, new JObject());
            });
        }

        partial void startPush()
        {
            if (!withPush) return;
            authority = X509Certificate2.CreateFromPemFile(Path.Combine(authorityFolder, "ca.crt"), Path.Combine(authorityFolder, "ca.key"));
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                names.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using (X509Certificate2 signed = sign(request))
                using (X509Certificate2 joined = signed.CopyWithPrivateKey(key))
                    brokerCertificate = X509CertificateLoader.LoadPkcs12(joined.Export(X509ContentType.Pkcs12), null);
            }
            brokerPort = freePort();
            StartBroker();
        }

        partial void stopPush()
        {
            if (!withPush) return;
            StopBroker();
        }

        partial void published(string id, JObject change)
        {
            publish(new JObject { ["lgedmType"] = "D", ["deviceId"] = id, ["data"] = change });
        }

        /// <summary>Plays an appliance's alert: an "M" report named report with the words text.</summary>
        public void Alert(string id, string report, string text)
        {
            publish(new JObject { ["lgedmType"] = "M", ["deviceId"] = id, ["deviceType"] = report, ["reportData"] = text });
        }

        /// <summary>Plays a notice of the kind "noti", "event" or "file" about an appliance.</summary>
        public void Notice(string kind, string id)
        {
            publish(new JObject { ["lgedmType"] = kind, ["deviceId"] = id });
        }

        /// <summary>Makes the broker refuse every certificate signed so far.</summary>
        public void RefuseIssued()
        {
            lock (pushLock) refusedSerials.UnionWith(issued);
        }

        /// <summary>Stops the broker; its clients' links drop.</summary>
        public void StopBroker()
        {
            MqttServer old;
            lock (pushLock) { old = broker; broker = null; }
            if (old == null) return;
            old.StopAsync().GetAwaiter().GetResult();
            old.Dispose();
        }

        /// <summary>Starts the broker on its port.</summary>
        public void StartBroker()
        {
            MqttServerOptions options = new MqttServerOptionsBuilder()
                .WithoutDefaultEndpoint()
                .WithEncryptedEndpoint()
                .WithEncryptedEndpointBoundIPAddress(IPAddress.Loopback)
                .WithEncryptedEndpointPort(brokerPort)
                .WithTlsEndpointReuseAddress()
                .WithEncryptionCertificate(brokerCertificate)
                .WithClientCertificate(accepted, true)
                .Build();
            MqttServer server = new MqttServerFactory().CreateMqttServer(options);
            server.ClientSubscribedTopicAsync += e => { PushLog.Enqueue("subscribed " + e.TopicFilter.Topic); return Task.CompletedTask; };
            server.ClientDisconnectedAsync += e => { PushLog.Enqueue("disconnected " + e.ClientId + " " + e.DisconnectType); return Task.CompletedTask; };
            server.StartAsync().GetAwaiter().GetResult();
            lock (pushLock) broker = server;
        }

        (int status, JToken body) bless(JObject body)
        {
            CertificateRequest request;
            try
            {
                request = CertificateRequest.LoadSigningRequest(Convert.FromBase64String((string)body?["csr"] ?? string.Empty), HashAlgorithmName.SHA256, CertificateRequestLoadOptions.Default, RSASignaturePadding.Pkcs1);
            }
            catch (Exception e) { return Error(400, "BAD_REQUEST", "the csr does not read: " + e.Message); }
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
            using (X509Certificate2 certificate = sign(request))
            {
                lock (pushLock) { issued.Add(certificate.SerialNumber); Blessed += 1; }
                return (200, new JObject { ["token"] = certificate.ExportCertificatePem(), ["gateways"] = new JArray(Topic) });
            }
        }

        X509Certificate2 sign(CertificateRequest request)
        {
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            return request.Create(authority, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(365), RandomNumberGenerator.GetBytes(16));
        }

        // A client certificate is accepted when it chains to the authority and was not refused.
        bool accepted(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (certificate == null) return false;
            using (X509Certificate2 client = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData()))
            using (X509Chain check = new X509Chain())
            {
                check.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                check.ChainPolicy.CustomTrustStore.Add(authority);
                check.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                lock (pushLock) { if (refusedSerials.Contains(client.SerialNumber) || !check.Build(client)) return false; }
                PushLog.Enqueue("certificate " + client.SerialNumber);
                return true;
            }
        }

        void publish(JObject report)
        {
            MqttServer server = broker;
            if (server == null) return;
            MqttApplicationMessage message = new MqttApplicationMessageBuilder().WithTopic(Topic).WithPayload(report.ToString(Formatting.None)).WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce).Build();
            server.InjectApplicationMessage(new InjectedMqttApplicationMessage(message) { SenderClientId = "cloud" }).GetAwaiter().GetResult();
        }
    }
}
