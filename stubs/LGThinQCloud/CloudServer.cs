// Stand-in for the LG ThinQ cloud, which is not here: its HTTPS API, served as plain HTTP on this
// machine. It keeps an account token and its appliances (list entry, profile and state) from a
// JSON data file, answers the calls the driver makes, and offers play calls for what the
// appliances and the cloud do by themselves. The push side is in CloudPush.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LGThinQCloud
{
    public partial class CloudServer : IDisposable
    {
        readonly bool withPush;
        readonly object dataLock = new object();
        // Each appliance: deviceId, deviceInfo (deviceType, alias, modelName), profile and state.
        readonly List<JObject> appliances;
        readonly HashSet<string> clients = new HashSet<string>();
        readonly List<(string method, Regex path, Func<Match, JObject, (int status, JToken body)> handler)> routes = new List<(string, Regex, Func<Match, JObject, (int, JToken)>)>();
        HttpListener listener;
        volatile bool listFails;
        // The request being answered on this thread, for handlers that read its headers.
        [ThreadStatic] static HttpListenerRequest current;

        /// <summary>The base url to hand the driver as its host, e.g. http://127.0.0.1:5123.</summary>
        public string Url { get; private set; }
        /// <summary>The account's access token.</summary>
        public string Token { get; }

        /// <summary>Loads the data file (devices.json beside this assembly when none is given).</summary>
        public CloudServer(string dataFile = null, bool push = true)
        {
            withPush = push;
            JObject data = JObject.Parse(File.ReadAllText(dataFile ?? Path.Combine(AppContext.BaseDirectory, "devices.json")));
            Token = (string)data["token"];
            appliances = data["devices"].Children<JObject>().ToList();
            Map("GET", "/devices", (m, body) =>
            {
                if (listFails) return Error(500, "SERVER_ERROR", "the appliance list is not available");
                lock (dataLock) return (200, new JArray(appliances.Select(a => new JObject { ["deviceId"] = a["deviceId"], ["deviceInfo"] = a["deviceInfo"].DeepClone() })));
            });
            Map("GET", "/devices/([^/]+)/(profile|state)", (m, body) =>
            {
                lock (dataLock) return find(m.Groups[1].Value) is JObject a ? (200, a[m.Groups[2].Value].DeepClone()) : notFound(m.Groups[1].Value);
            });
            Map("POST", "/devices/([^/]+)/control", (m, body) => SetState(m.Groups[1].Value, body) ? (200, new JObject()) : notFound(m.Groups[1].Value));
            // Registers the client id the call carries; a second registration of one id is refused.
            Map("POST", "/client", (m, body) =>
            {
                string id = current.Headers["x-client-id"] ?? string.Empty;
                lock (dataLock) return clients.Add(id) ? (200, new JObject()) : Error(409, "DUPLICATED", "client " + id + " is already registered");
            });
            mapPush();
        }

        partial void mapPush();
        partial void startPush();
        partial void stopPush();
        partial void published(string id, JObject change);

        /// <summary>Adds a route; the pattern must match the whole path.</summary>
        void Map(string method, string pathRegex, Func<Match, JObject, (int status, JToken body)> handler)
        {
            routes.Add((method, new Regex("^" + pathRegex + "$"), handler));
        }

        /// <summary>An error answer: {"error":{"code":..,"message":..}}.</summary>
        public static (int status, JToken body) Error(int status, string code, string message)
        {
            return (status, new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } });
        }

        static (int status, JToken body) notFound(string id)
        {
            return Error(404, "NOT_FOUND", "no appliance " + id);
        }

        JObject find(string id)
        {
            return appliances.FirstOrDefault(a => (string)a["deviceId"] == id);
        }

        /// <summary>A port on 127.0.0.1 that nothing listens on now.</summary>
        static int freePort()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        public void Start()
        {
            startPush();
            Url = "http://127.0.0.1:" + freePort();
            listener = new HttpListener();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            HttpListener running = listener;
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = running.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => serve(context));
                }
            }) { IsBackground = true }.Start();
        }

        // Checks the token, finds the route and writes its answer: a good one as
        // {"messageId","timestamp","response"}, an error as {"messageId","timestamp","error"}.
        void serve(HttpListenerContext context)
        {
            (int status, JToken body) answer;
            try
            {
                current = context.Request;
                string text = new StreamReader(context.Request.InputStream).ReadToEnd();
                string path = context.Request.Url.AbsolutePath;
                var route = routes.Select(r => (r.handler, match: r.method == context.Request.HttpMethod ? r.path.Match(path) : Match.Empty)).FirstOrDefault(r => r.match.Success);
                if (context.Request.Headers["Authorization"] != "Bearer " + Token) answer = Error(401, "UNAUTHORIZED", "the token is not good");
                else if (route.handler == null) answer = Error(404, "NOT_FOUND", "no such call: " + context.Request.HttpMethod + " " + path);
                else answer = route.handler(route.match, text.Trim().Length > 0 ? JObject.Parse(text) : null);
            }
            catch (Exception e) { answer = Error(500, "SERVER_ERROR", e.Message); }
            JObject reply = answer.status < 400 ? new JObject { ["response"] = answer.body } : (JObject)answer.body.DeepClone();
            reply.AddFirst(new JProperty("timestamp", DateTime.UtcNow.ToString("o")));
            reply.AddFirst(new JProperty("messageId", context.Request.Headers["x-message-id"]));
            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            try
            {
                context.Response.StatusCode = answer.status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception) { }
        }

        /// <summary>Merges change into the appliance's state, as a control or the appliance itself
        /// does, and reports it. False for an unknown appliance.</summary>
        public bool SetState(string id, JObject change)
        {
            lock (dataLock)
            {
                if (!(find(id)?["state"] is JObject state)) return false;
                state.Merge(change, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            }
            published(id, change);
            return true;
        }

        /// <summary>A copy of one appliance (deviceId, deviceInfo, profile, state), null when unknown.</summary>
        public JObject Appliance(string id)
        {
            lock (dataLock) return (JObject)find(id)?.DeepClone();
        }

        /// <summary>Adds an appliance in the shape Appliance gives.</summary>
        public void Add(JObject appliance)
        {
            lock (dataLock) appliances.Add((JObject)appliance.DeepClone());
        }

        /// <summary>Takes an appliance out of the account.</summary>
        public void Drop(string id)
        {
            lock (dataLock) appliances.RemoveAll(a => (string)a["deviceId"] == id);
        }

        /// <summary>While set, the appliance list answers 500.</summary>
        public void FailList(bool fail)
        {
            listFails = fail;
        }

        public void Dispose()
        {
            listener?.Close();
            stopPush();
        }
    }
}
