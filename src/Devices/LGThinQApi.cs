/*
 * The driver's client of the LG ThinQ HTTPS API. Link keeps the token, country, client id and the
 * base url (the set host, else the country's region). Every call sends the bearer token, the
 * country, the client id and a fresh message id, and returns the answer's "response" (or the
 * whole answer when it has none), or null on any failure. A call leaves behind whether an answer
 * came, its status, the service's error code, whether the token was refused and a short text of
 * the failure.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    public class LGThinQApi
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>True when the last call got an HTTP answer.</summary>
        public bool answered;
        /// <summary>The last answer's HTTP status, 0 when none came.</summary>
        public int status;
        /// <summary>The service's own code of the last failure, such as DUPLICATED; "" when none.</summary>
        public string errorCode = string.Empty;
        /// <summary>True when the service refused the token on the last call.</summary>
        public bool refused;
        private string failure = string.Empty;
        private string token = string.Empty;
        private string country = "US";
        private string clientId = string.Empty;
        private string baseUrl = string.Empty;
        private readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public void setConsole(Action<string> console)
        {
            onConsole = console;
        }

        public void Link(string token, string country, string clientId, string host)
        {
            this.token = token ?? string.Empty;
            this.country = string.IsNullOrEmpty(country) ? "US" : country;
            this.clientId = clientId ?? string.Empty;
            // For example, country "US" without a host gives https://api-kr.lgthinq.com.
            baseUrl = string.IsNullOrEmpty(host) ? "https://api-" + LGThinQValues.region(country).ToLowerInvariant() + ".lgthinq.com" : host.TrimEnd('/');
        }

        public JToken get(string endpoint)
        {
            return request("GET", endpoint, null, false);
        }

        /// <summary>Sends one call; control marks a device command.</summary>
        public JToken request(string method, string endpoint, JObject body, bool control)
        {
            onConsole?.Invoke("LGThinQApi " + method + " " + endpoint);
            answered = false; status = 0; errorCode = string.Empty; refused = false; failure = string.Empty;
            try
            {
                using HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), baseUrl + endpoint);
                message.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                message.Headers.Add("x-country", country);
                message.Headers.Add("x-client-id", clientId);
                message.Headers.Add("x-message-id", Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_'));
                if (control) message.Headers.Add("x-conditional-control", "true");
                if (body != null) message.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                using HttpResponseMessage answer = client.Send(message);
                string text = new StreamReader(answer.Content.ReadAsStream()).ReadToEnd();
                answered = true;
                status = (int)answer.StatusCode;
                JToken json = parse(text);
                if (answer.IsSuccessStatusCode && json != null) return json is JObject o && o["response"] != null ? o["response"] : json;
                errorCode = (string)(json as JObject)?["error"]?["code"] ?? string.Empty;
                refused = status == 401;
                failure = (status + " " + errorCode + " " + ((string)(json as JObject)?["error"]?["message"] ?? (json == null ? "the answer is not JSON" : string.Empty))).Trim();
            }
            catch (Exception e)
            {
                failure = e.Message;
                onException?.Invoke("LGThinQApi " + endpoint, e);
            }
            onConsole?.Invoke("LGThinQApi " + endpoint + " failed: " + failure);
            return null;
        }

        /// <summary>A short text of the last failure, "" after a good call.</summary>
        public string why()
        {
            return failure;
        }

        public void Dispose()
        {
            client.Dispose();
        }

        /// <summary>Registers the client id with the token: true when accepted, null when that
        /// client id is already registered, false otherwise.</summary>
        public static bool? checkToken(string token, string country, string clientId, string host, Action<string> console, Action<string, Exception> exception)
        {
            LGThinQApi api = new LGThinQApi { onConsole = console, onException = exception };
            try
            {
                api.Link(token, country, clientId, host);
                JObject body = new JObject { ["type"] = "MQTT", ["service-code"] = CPLLCLGThinQ.cServiceCode };
                if (api.request("POST", "/client", body, false) != null) return true;
                return api.errorCode == "DUPLICATED" ? (bool?)null : false;
            }
            finally { api.Dispose(); }
        }

        // An empty text is an empty object; text that is not JSON gives null.
        private static JToken parse(string text)
        {
            try { return text.Trim().Length == 0 ? new JObject() : JToken.Parse(text); }
            catch (JsonException) { return null; }
        }
    }
}
