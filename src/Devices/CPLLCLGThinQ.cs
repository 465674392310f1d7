/*
 * Drives an LG ThinQ account. Link tears down any earlier session, restores the saved client id,
 * certificate and topics, and swaps in a newly linked API client. It then reads the appliance list
 * into devices and opens an MQTT push over a TLS socket. Every background step (retry timers, push
 * callbacks, thread-pool reads) carries the link serial it started under and quits once isStale
 * sees a newer Link or a Dispose. Appliance state lives in shared dictionaries under dataLock,
 * filled by HTTPS reads and merged from push reports, and buildValues turns it into device values
 * before onUpdate fires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// LG ThinQ account driver: links an account, brings its appliances up as
    /// devices, reads their state over HTTPS and keeps it current through an
    /// MQTT push over TLS.
    /// </summary>
    public class CPLLCLGThinQ : SOLNOTECBaseActions
    {
        /// <summary>Service code of the driver.</summary>
        public const string cServiceCode = "SVC202";
        /// <summary>
        /// Bumped by every Link and Dispose under linkLock. Callbacks and timers capture the value
        /// they started with and stop once it differs, so work from an older link never touches the
        /// current one.
        /// </summary>
        int linkSerial;
        /// <summary>
        /// Replaced only after the new client has linked. Readers copy it to a local first because
        /// Link or Dispose may swap or clear it at any time.
        /// </summary>
        LGThinQApi apiClient;
        /// <summary>
        /// Current push socket and MQTT channel. startPush sets both together, and stopAll or
        /// pushRefused clears both together. reconnectLater compares its own socket against this
        /// one to learn whether it is still current.
        /// </summary>
        SOLNOTECTcp pushSocket;
        SOLNOTECMqtt pushChannel;
        /// <summary>
        /// One-shot retry timers plus the repeating push reset. Each is disposed before it is
        /// replaced, so at most one of each kind is pending, and stopAll drops them all.
        /// </summary>
        SOLNOTECTimer linkRetryTimer;
        SOLNOTECTimer pushResetTimer;
        SOLNOTECTimer reconnectTimer;
        SOLNOTECTimer pushRetryTimer;
        SOLNOTECTimer refreshRetryTimer;
        /// <summary>
        /// Backoff counters for the three retry kinds. Each one picks the delay of its next wait;
        /// from 4 on, the delay stays at the 900 cap.
        /// </summary>
        int linkRetries;
        int pushRetries;
        int refreshRetries;
        /// <summary>
        /// TLS refusals of the push in a row. Cleared when the channel becomes ready and after the
        /// third refusal.
        /// </summary>
        int refusals;
        /// <summary>
        /// Set when the service refuses the access token. It blocks control and keeps finishLink
        /// from scheduling another link retry until the next Link clears it.
        /// </summary>
        volatile bool refused;
        /// <summary>
        /// True while Link is tearing down and after Dispose. handleMessage reads it without a lock
        /// to drop messages, hence volatile.
        /// </summary>
        volatile bool halted;
        /// <summary>
        /// Marks that the push has been ready once for this link, so only later readies trigger a
        /// refresh.
        /// </summary>
        bool readyOnce;
        /// <summary>
        /// linkLock guards the serial, halted, the timers, the push objects and the certificate,
        /// key and topics. dataLock guards the three state dictionaries. refreshLock lets only one
        /// refresh walk the appliance list at a time. Devices is locked on the dictionary itself.
        /// </summary>
        readonly object linkLock = new object();
        readonly object dataLock = new object();
        readonly object refreshLock = new object();
        /// <summary>
        /// Last known raw state per appliance id, filled by fetchState and merged from push
        /// reports.
        /// </summary>
        readonly Dictionary<string, JToken> states = new Dictionary<string, JToken>();
        /// <summary>
        /// Whether an appliance's kept state is current: set true by every good read or state
        /// report, false by a lasting read failure and by updateOffline.
        /// </summary>
        readonly Dictionary<string, bool> fresh = new Dictionary<string, bool>();
        /// <summary>
        /// Appliance id to its service type, recorded only for appliances that produced devices.
        /// registerPush subscribes exactly these ids.
        /// </summary>
        readonly Dictionary<string, string> deviceTypes = new Dictionary<string, string>();
        string accessToken = string.Empty;
        /// <summary>
        /// Client certificate, its private key and the MQTT topics from bless. Saved as "token",
        /// "pem" and "servers", and reused while all three are present.
        /// </summary>
        string certificatePem = string.Empty;
        string privateKeyPem = string.Empty;
        List<string> topics = new List<string>();
        string hostUrl = string.Empty;
        string mqttHostUrl = string.Empty;
        string countryCode = "US";
        string clientIdValue = string.Empty;
        /// <summary>
        /// Passed to air conditioners and appliances when they are built, so a change affects only
        /// devices added later.
        /// </summary>
        bool useCelsius;

        #region Publics

        /// <summary>Optional base url of the endpoint host.</summary>
        public string host
        {
            get { return hostUrl; }
            set { hostUrl = value; }
        }

        /// <summary>Optional url of the MQTT server, "" to ask the account for it.</summary>
        public string mqttHost
        {
            get { return mqttHostUrl; }
            set { mqttHostUrl = value; }
        }

        /// <summary>Country code of the account, "US" by default.</summary>
        public string country { get { return countryCode; } }
        void setCountry(string value)
        {
            countryCode = value;
        }
        /// <summary>The client id the account answers as.</summary>
        public string clientId { get { return clientIdValue; } }
        void setClientId(string value)
        {
            clientIdValue = value;
        }
        /// <summary>Celsius when set, Fahrenheit when clear.</summary>
        public bool celsius
        {
            get { return useCelsius; }
            set { useCelsius = value; }
        }
        /// <summary>True once the service has refused the account.</summary>
        public bool wasRefused { get { return refused; } }
        /// <summary>True while the push channel is ready.</summary>
        public bool isPushing { get { return pushChannel != null && pushChannel.isReady; } }
        /// <summary>Called with the serialized account to keep.</summary>
        public Action<string> onSave;
        /// <summary>Called on an alert an appliance reports.</summary>
        public Action<SOLNOTECBaseDevice, string> onAlert;
        /// <summary>Called on a device taken away.</summary>
        public Action<SOLNOTECBaseDevice> onRemove;
        /// <summary>The devices of the linked account.</summary>
        public Dictionary<string, SOLNOTECBaseDevice> Devices { get { return devices; } }
        void setDevices(Dictionary<string, SOLNOTECBaseDevice> value)
        {
            devices = value;
        }
        /// <summary>
        /// Backing store of Devices. Every reader and writer here locks on the dictionary itself.
        /// </summary>
        Dictionary<string, SOLNOTECBaseDevice> devices = new Dictionary<string, SOLNOTECBaseDevice>();

        /// <summary>Sets the delegate to output from the debug console.</summary>
        /// <param name="console"></param>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke("setConsole");
            apiClient?.setConsole(console);
            // The push objects are copied to locals first because stopAll may null the fields on
            // another thread between the check and the assignment.
            SOLNOTECTcp socket = pushSocket;
            SOLNOTECMqtt channel = pushChannel;
            if (socket != null) socket.onConsole = console;
            if (channel != null) channel.onConsole = console;
            // Locked like every other walk over Devices, so a refresh adding or removing devices
            // cannot change the dictionary mid-loop.
            lock (Devices)
            {
                foreach (SOLNOTECBaseDevice item in Devices.Values)
                    item.onConsole = console;
            }
        }

        #endregion

        #region Saved

        /// <summary>Reads the saved account - client id, certificate, key and
        /// topics - and makes a new client id when none is saved.</summary>
        void loadSaved(string saved)
        {
            onConsole?.Invoke("aml " + (saved?.Length ?? 0));
            JObject json = null;
            // A null, empty or unparsable saved string leaves json null, so every value below
            // falls back to empty and the account starts from scratch.
            try { if (!string.IsNullOrEmpty(saved)) json = JObject.Parse(saved); }
            catch { }
            setClientId((string)json?["clientId"] ?? string.Empty);
            certificatePem = (string)json?["token"] ?? string.Empty;
            privateKeyPem = (string)json?["pem"] ?? string.Empty;
            // Topics are trimmed and blanks dropped: for example ["a ", "", null] becomes ["a"].
            topics = (json?["servers"] as JArray)?.Select(j => ((string)j ?? string.Empty).Trim()).Where(s => s.Length > 0).ToList() ?? new List<string>();
            // A new client id is saved at once, so a later restore answers under the same id
            // instead of making another one.
            if (clientId.Length == 0) { setClientId(string.Format("lgedmclientid-08{0}", Guid.NewGuid())); save(); }
        }

        /// <summary>Serializes the account for the operator to keep.</summary>
        void save()
        {
            onConsole?.Invoke("aml");
            // The key names match those loadSaved reads, so the text round-trips. Empty values are
            // written as they stand.
            string json = new JObject
            {
                ["clientId"] = clientId,
                ["token"] = certificatePem,
                ["pem"] = privateKeyPem,
                ["servers"] = new JArray(topics)
            }.ToString(Formatting.None);
            onConsole?.Invoke("onSave " + json.Length);
            onSave?.Invoke(json);
        }

        #endregion

        #region Verbs

        /// <summary>Links the account with its access token and brings its
        /// appliances up.</summary>
        /// <param name="token">The account's access token</param>
        /// <param name="country">The account's country, "US" when empty</param>
        /// <param name="saved">The saved account, "" for none</param>
        /// <returns>true once the appliances are read</returns>
        public bool Link(string token, string country, string saved = "")
        {
            onConsole?.Invoke("Link " + country);
            try
            {
                // onBegin fires before any teardown. onEnd fires in finishLink, and only when the
                // appliances were read.
                onBegin?.Invoke();
                int serial;
                System.Action close;
                // Claiming a new serial, setting halted and detaching the push happen in one lock,
                // so no callback of the old link can slip in between. The old socket and channel
                // are closed after the lock is left.
                lock (linkLock) { serial = ++linkSerial; halted = true; close = stopAll(); }
                close();
                isLinked = false;
                refused = false;
                // The counters start over, so the first retry of this link waits 60.
                linkRetries = 0; pushRetries = 0; refreshRetries = 0; refusals = 0; readyOnce = false;
                accessToken = (token ?? string.Empty).Trim();
                // An empty country becomes "US". Otherwise it is trimmed and upper-cased, so " gb
                // " turns into "GB".
                setCountry(string.IsNullOrEmpty(country) ? "US" : country.Trim().ToUpperInvariant());
                // The saved account must be loaded before the API client links, because the client
                // id is passed to it.
                loadSaved(saved);
                LGThinQApi api = new LGThinQApi();
                api.onConsole = onConsole;
                api.onException = onException;
                // This call runs with no lock held, so another Link or a Dispose may start
                // meanwhile. The serial check below catches that.
                api.Link(accessToken, this.country, clientId, host);
                LGThinQApi old;
                lock (linkLock)
                {
                    // A newer Link or a Dispose won while this one was linking, so the new client
                    // is thrown away and the caller gets false.
                    if (serial != linkSerial) { api.Dispose(); return false; }
                    // halted is cleared only here, once the new client is in place, so timers and
                    // callbacks of this serial can act from now on.
                    old = apiClient; apiClient = api; halted = false;
                }
                old?.Dispose();
                return finishLink(serial);
            }
            catch (Exception e) { onException?.Invoke("Link", e); }
            return false;
        }

        /// <summary>Checks an access token against the country's service.</summary>
        /// <param name="token">The account's access token</param>
        /// <param name="country">The account's country</param>
        public bool? checkLogin(string token, string country)
        {
            onConsole?.Invoke("checkLogin " + country);
            string id = clientId.Length > 0 ? clientId : string.Format("lgedmclientid-08{0}", Guid.NewGuid());
            return LGThinQApi.checkToken(token, country, id, host, onConsole, onException);
        }

        /// <summary>True once a newer link has begun or the driver has stopped.</summary>
        /// <param name="serial">The number this link was handed when it began</param>
        bool isStale(int serial)
        {
            onConsole?.Invoke(string.Format("amj {0}", serial));
            lock (linkLock) return serial != linkSerial || halted;
        }

        /// <summary>Reads the appliances, then opens the push; retries the link
        /// when the appliances could not be read.</summary>
        /// <param name="serial">The number this link was handed when it began</param>
        bool finishLink(int serial)
        {
            onConsole?.Invoke("amk");
            if (isStale(serial)) return false;
            bool complete;
            // refresh returns true once the list was read, even when some appliances did not
            // answer; complete reports that case.
            if (refresh(serial, out complete))
            {
                linkRetries = 0;
                if (!complete) scheduleRefreshRetry(serial);
                // isLinked and isOnline are set before onEnd so its handler sees the account as
                // up. startPush then runs on this same thread, so Link returns only after the push
                // is set up or a retry is scheduled.
                isLinked = true; isOnline = true; onEnd?.Invoke(); startPush(serial);
                return true;
            }
            // A refused token or a superseded link gets no retry. Otherwise every device is marked
            // not fresh before the link retry is scheduled.
            if (isStale(serial) || refused) return false;
            updateOffline();
            scheduleLinkRetry(serial);
            return false;
        }

        /// <summary>Schedules a retry with a growing delay.</summary>
        /// <param name="serial">The number this link was handed when it began</param>
        void scheduleRefreshRetry(int serial)
        {
            // The delay doubles from 60: retries 0, 1, 2 and 3 wait 60, 120, 240 and 480. From the
            // fifth retry on, 60 << 4 = 960 is capped at 900.
            int wait = Math.Min(900, 60 << Math.Min(refreshRetries, 4));
            refreshRetries += 1;
            onConsole?.Invoke(string.Format("frl wait {0}", wait));
            lock (linkLock)
            {
                // Checked under linkLock, so no timer is created after Link or Dispose has cleared
                // the timers.
                if (serial != linkSerial || halted) return;
                // Any pending timer of this kind is replaced, so only one waits at a time.
                refreshRetryTimer?.Dispose();
                refreshRetryTimer = new SOLNOTECTimer(delegate () { try { refreshChecked(serial); } catch (Exception e) { onException?.Invoke("frl", e); } }, wait, false, false);
            }
        }

        /// <summary>Refreshes the appliances, resetting the retry count once all
        /// answered and scheduling a retry otherwise.</summary>
        /// <param name="serial">The number this refresh was handed when it began</param>
        bool refreshChecked(int serial)
        {
            onConsole?.Invoke("aml");
            if (isStale(serial)) return false;
            bool complete;
            bool done = refresh(serial, out complete);
            if (isStale(serial)) return done;
            if (done && complete) refreshRetries = 0;
            else scheduleRefreshRetry(serial);
            return done;
        }

        /// <summary>Schedules a retry of the push with a growing delay.</summary>
        /// <param name="serial">The number this link was handed when it began</param>
        void schedulePushRetry(int serial)
        {
            // Same doubling as the refresh retry, counted by pushRetries. startPush resets it once
            // a channel is installed.
            int wait = Math.Min(900, 60 << Math.Min(pushRetries, 4));
            pushRetries += 1;
            onConsole?.Invoke(string.Format("frm {0}", wait));
            lock (linkLock)
            {
                if (serial != linkSerial || halted) return;
                pushRetryTimer?.Dispose();
                pushRetryTimer = new SOLNOTECTimer(delegate () { try { startPush(serial); } catch (Exception e) { onException?.Invoke("frm", e); } }, wait, false, false);
            }
        }

        /// <summary>Schedules a retry of the link with a growing delay.</summary>
        /// <param name="serial">The number this link was handed when it began</param>
        void scheduleLinkRetry(int serial)
        {
            // Same doubling, counted by linkRetries. finishLink resets it after a good refresh.
            int wait = Math.Min(900, 60 << Math.Min(linkRetries, 4));
            linkRetries += 1;
            onConsole?.Invoke(string.Format("frn {0}", wait));
            lock (linkLock)
            {
                if (serial != linkSerial || halted) return;
                linkRetryTimer?.Dispose();
                linkRetryTimer = new SOLNOTECTimer(delegate () { try { finishLink(serial); } catch (Exception e) { onException?.Invoke("frn", e); } }, wait, false, false);
            }
        }

        #endregion

        #region Tidy

        /// <summary>Stops the timers and detaches the push; the returned action
        /// disposes the push's channel and socket.</summary>
        System.Action stopAll()
        {
            onConsole?.Invoke("frk");
            // Callers hold linkLock. All timers go first, so none can fire and start new push work
            // while the push is being detached.
            pushRetryTimer?.Dispose(); pushRetryTimer = null;
            refreshRetryTimer?.Dispose(); refreshRetryTimer = null;
            linkRetryTimer?.Dispose(); linkRetryTimer = null;
            pushResetTimer?.Dispose(); pushResetTimer = null;
            reconnectTimer?.Dispose(); reconnectTimer = null;
            SOLNOTECMqtt channel = pushChannel;
            SOLNOTECTcp socket = pushSocket;
            pushChannel = null;
            pushSocket = null;
            // onClosed is cleared, so disposing the channel runs no close handling for a push that
            // is already gone.
            if (channel != null)
                channel.onClosed = null;
            // Disposal is handed back rather than done here, so callers can run it after leaving
            // linkLock.
            return () => { channel?.Dispose(); socket?.Dispose(); };
        }

        /// <summary>Stops everything.</summary>
        public override void Dispose()
        {
            onConsole?.Invoke("Dispose");
            System.Action close;
            LGThinQApi api;
            // Bumping the serial as well as setting halted makes every captured serial stale, so
            // pending timers, queued work and push callbacks all quit.
            lock (linkLock) { linkSerial += 1; halted = true; close = stopAll(); api = apiClient; apiClient = null; }
            close();
            api?.Dispose();
            isLinked = false;
        }

        /// <summary>Refreshes the appliances and schedules a retry when some did
        /// not answer.</summary>
        /// <param name="serial">The number this refresh was handed when it began</param>
        bool refreshAndRetry(int serial)
        {
            bool complete;
            bool done = refresh(serial, out complete);
            // A retry is scheduled only when the list was read but some appliance failed, and
            // never for a link that has been replaced.
            if (done && !complete && !isStale(serial)) scheduleRefreshRetry(serial);
            return done;
        }

        /// <summary>Reads the appliance list, adds or updates each appliance and
        /// removes those gone. True once the list was read.</summary>
        /// <param name="serial">The number this refresh was handed when it began</param>
        /// <param name="complete">False when an appliance did not answer</param>
        bool refresh(int serial, out bool complete)
        {
            onConsole?.Invoke("amj");
            complete = true;
            try
            {
                // refreshLock serializes link, retry and push-triggered refreshes, so two walks
                // over the list never interleave.
                lock (refreshLock)
                {
                    if (isStale(serial)) { return false; }
                    LGThinQApi api = apiClient;
                    // A missing or non-array answer counts as a failed read.
                    JArray list = api?.get("/devices") as JArray;
                    if (list == null)
                    {
                        // A refusal marks the whole driver refused, which stops link retries and
                        // commands until the next Link.
                        if (api != null && api.refused)
                        {
                            refused = true;
                            onInvalidToken?.Invoke();
                            onError?.Invoke("the account no longer answers as good (" + api.why() + ")");
                        }
                        else if (api != null) onError?.Invoke("devices did not answer (" + api.why() + ")");
                        return false;
                    }
                    HashSet<string> seen = new HashSet<string>();
                    foreach (JObject item in list.OfType<JObject>())
                    {
                        // The stale check runs per appliance because each one can take several
                        // HTTPS calls.
                        if (isStale(serial)) { return false; }
                        string id = (string)item["deviceId"];
                        // Entries without a deviceId are skipped and left out of seen.
                        if (string.IsNullOrEmpty(id)) continue;
                        seen.Add(id);
                        // One appliance's failure or exception only clears complete; the rest of
                        // the list is still handled.
                        try { if (!addDevice(id, item["deviceInfo"] as JObject)) complete = false; }
                        catch (Exception e) { complete = false; onException?.Invoke("device " + id, e); }
                    }
                    List<string> gone;
                    // Distinct is needed because one appliance can own several devices. The ids
                    // are taken under the Devices lock and removed after it is left, because
                    // removeDevice takes its own locks and raises onRemove.
                    lock (Devices) gone = Devices.Values.OfType<ILGThinQ>().Select(p => p.deviceId).Distinct().Where(p => !seen.Contains(p)).ToList();
                    foreach (string id in gone) removeDevice(id);
                    // True here even when complete is false.
                    return true;
                }
            }
            catch (Exception e) { onException?.Invoke("amj", e); }
            return false;
        }

        /// <summary>Brings one appliance up from its profile, or reads it again
        /// when it is already there. An appliance with no known parts is skipped.</summary>
        /// <param name="id">The service's number for the appliance</param>
        /// <param name="info">The service's words for the appliance</param>
        bool addDevice(string id, JObject info)
        {
            onConsole?.Invoke("device " + id);
            string type = (string)info?["deviceType"] ?? string.Empty;
            bool known;
            // An appliance counts as known when any device carries its id. It is then only read
            // again, and its profile is not fetched.
            lock (Devices) { known = Devices.Values.OfType<ILGThinQ>().Any(i => i.deviceId == id); }
            // Returns false only when the read failed with a busy or server status, the case worth
            // a retry.
            if (known) { bool transient; fetchState(id, out transient); updateDevices(id); return !transient; }
            JObject profile = apiClient?.get("/devices/" + id + "/profile") as JObject;
            if (profile == null)
            {
                onError?.Invoke("appliance " + ((string)info?["alias"] ?? id) + " has no profile (" + apiClient?.why() + ")");
                return false;
            }
            List<LGThinQPart> parts = LGThinQPart.parts(type, profile);
            // No parts means no devices and no deviceTypes entry, so the profile is fetched again
            // on every refresh. The appliance still counts as complete.
            if (parts.Count == 0)
            {
                return true;
            }
            string name = ((string)info?["alias"] ?? String.Empty).Trim();
            // A blank alias falls back to the type's name from LGThinQValues.
            if (name.Length == 0) name = LGThinQValues.typeName(type);
            string model = (string)info?["modelName"] ?? string.Empty;
            // Recorded before the devices are built, so registerPush includes this appliance on a
            // later reset.
            lock (dataLock) deviceTypes[id] = type;
            List<SOLNOTECBaseDevice> added = new List<SOLNOTECBaseDevice>();
            foreach (LGThinQPart part in parts)
            {
                // Air conditioners, fans and purifiers, and everything else each get their own
                // device class. A fan or purifier part that has a light also gets a separate
                // LGThinQLight.
                if (type == LGThinQValues.cAirConditioner) added.Add(new LGThinQAC(id, type, part, celsius) { hub = this });
                else if (type == "DEVICE_FAN" || type == "DEVICE_AIR_PURIFIER") { added.Add(new LGThinQFan(id, type, part) { hub = this }); if (LGThinQLight.has(part)) added.Add(new LGThinQLight(id, type, part) { driver = this }); }
                else added.Add(new LGThinQAppliance(id, type, part, celsius) { hub = this });
            }
            foreach (SOLNOTECBaseDevice d in added)
            {
                LGThinQPart part = ((ILGThinQ)d).part;
                string n = name;
                // A part with a wrapper is named alias - words(wrapper). A part with a location
                // gets its location only when the appliance has more than one part. A single part
                // keeps the bare alias, and a light then adds " Light".
                if (part.wrapper != null) n = name + " - " + LGThinQValues.words(part.wrapper);
                else if (part.location != null && parts.Count > 1) n = name + " - " + LGThinQValues.words(part.location);
                if (d is LGThinQLight) n += " Light";
                d.Name = n;
                // Every device of an appliance shares the appliance id as its serial number;
                // lights get no model.
                d.SerialNumber = id;
                if (model.Length > 0 && !(d is LGThinQLight)) d.Model = model;
                d.onConsole = onConsole; d.onException = onException;
            }
            // Devices go into the dictionary before the state read and before onAdd fires, so
            // handlers already find them.
            lock (Devices) { foreach (SOLNOTECBaseDevice d in added) Devices[d.ID] = d; }
            bool failed;
            // One state read serves all devices of the appliance. failed is true only for a busy
            // or server status.
            fetchState(id, out failed);
            foreach (SOLNOTECBaseDevice d in added)
            {
                buildValues(d as ILGThinQ);
                onConsole?.Invoke(string.Format("addDevice {0}", d));
                onAdd?.Invoke(d);
            }
            // When the push is already running, the new appliance is subscribed now, since
            // registerPush only covered the ids known when it ran.
            if (isPushing && apiClient != null) subscribeDevice(apiClient, id);
            return !failed;
        }

        /// <summary>Reads one appliance's state.</summary>
        /// <param name="id">The service's number for the appliance</param>
        bool readDevice(string id)
        {
            bool transient;
            return fetchState(id, out transient);
        }

        /// <summary>Reads one appliance's state and keeps it; on a failure that
        /// is not worth a retry the state is marked as not fresh.</summary>
        /// <param name="id">The service's number for the appliance</param>
        /// <param name="transient">True when the service was busy or failed</param>
        bool fetchState(string id, out bool transient)
        {
            onConsole?.Invoke("readState " + id);
            transient = false;
            LGThinQApi api = apiClient;
            // The HTTPS read runs outside dataLock, so a slow answer does not hold up push merges.
            JToken state = api?.get("/devices/" + id + "/state");
            lock (dataLock)
            {
                if (state != null)
                {
                    states[id] = state;
                    fresh[id] = true;
                    return true;
                }
                // Only an answered request changes freshness. A call that got no answer at all
                // leaves both the state and its freshness as they were.
                if (api != null && api.answered)
                {
                    // A status of 429, or 500 and up, is transient and leaves fresh alone. Any
                    // other status, such as 404, marks the kept state stale while keeping it.
                    transient = api.status == 429 || !(api.status < 500);
                    if (!transient) fresh[id] = false;
                }
            }
            return false;
        }

        /// <summary>Reads an appliance's state and puts it to its devices.</summary>
        /// <param name="id">The service's number for the appliance</param>
        public void read(string id)
        {
            onConsole?.Invoke("read " + id);
            // The read's result is not checked; the devices are updated either way with whatever
            // state and freshness remain.
            readDevice(id);
            updateDevices(id);
        }

        /// <summary>Builds a device's values from the state kept of its appliance.</summary>
        /// <param name="device">The device the values are built for</param>
        List<string> buildValues(ILGThinQ device)
        {
            if (device == null) return new List<string>();
            onConsole?.Invoke("buildValues " + device.deviceId);
            JToken state;
            bool isFresh;
            lock (dataLock)
            {
                states.TryGetValue(device.deviceId, out state);
                // With no freshness entry, a kept state is taken as fresh and a missing one as not
                // fresh.
                if (!fresh.TryGetValue(device.deviceId, out isFresh)) isFresh = state != null;
            }
            // The part first picks its own slice of the appliance state, then the device derives
            // its values from it.
            return device.derive(device.part.state(state), isFresh);
        }

        /// <summary>A copy of the state kept of the device's part, null before
        /// its first read.</summary>
        /// <param name="device">The device</param>
        internal JToken deviceState(ILGThinQ device)
        {
            onConsole?.Invoke("data " + (device != null ? device.deviceId : null));
            if (device == null) return null;
            JToken state;
            // Cloned under dataLock, so the caller can work on it while push reports replace the
            // kept state.
            lock (dataLock) { states.TryGetValue(device.deviceId, out state); state = state?.DeepClone(); }
            return device.part.state(state);
        }

        /// <summary>Puts an appliance's current values to its devices.</summary>
        /// <param name="id">The service's number for the appliance</param>
        void updateDevices(string id)
        {
            onConsole?.Invoke("updateDevices " + id);
            // Each device gets new values and then onUpdate, in that order.
            foreach (SOLNOTECBaseDevice d in devicesOf(id))
            {
                buildValues(d as ILGThinQ);
                onUpdate?.Invoke(d);
            }
        }

        /// <summary>The devices of an appliance.</summary>
        /// <param name="id">The service's number for the appliance</param>
        List<SOLNOTECBaseDevice> devicesOf(string id)
        {
            // A snapshot list, so callers can loop over it while Devices changes. Devices that are
            // not ILGThinQ never match.
            lock (Devices) return Devices.Values.Where(i => (i as ILGThinQ)?.deviceId == id).ToList();
        }

        /// <summary>Takes one appliance away with its devices and state.</summary>
        /// <param name="id">The service's number for the appliance</param>
        void removeDevice(string id)
        {
            onConsole?.Invoke("removeDevice " + id);
            foreach (SOLNOTECBaseDevice d in devicesOf(id))
            {
                // Each device is marked unavailable before onRemove fires. The appliance's state,
                // freshness and type are dropped afterwards, so a later list that names it again
                // rebuilds it from its profile.
                lock (Devices) Devices.Remove(d.ID);
                d.isAvailable = false;
                onRemove?.Invoke(d);
            }
            lock (dataLock) { states.Remove(id); fresh.Remove(id); deviceTypes.Remove(id); }
        }

        /// <summary>Marks every appliance's values as not fresh and puts them out.</summary>
        void updateOffline()
        {
            onConsole?.Invoke("updateOffline");
            isOnline = false;
            List<string> ids;
            lock (Devices) ids = Devices.Values.OfType<ILGThinQ>().Select(d => d.deviceId).Distinct().ToList();
            // Kept states stay and only freshness is cleared, so buildValues still has the last
            // values but passes them on as not fresh.
            lock (dataLock) foreach (string id in ids) fresh[id] = false;
            foreach (string id in ids) updateDevices(id);
        }

        /// <summary>Sends one command to an appliance and, without the push,
        /// reads it again two seconds later.</summary>
        /// <param name="d">The device the command is sent for</param>
        /// <param name="body">The command's body</param>
        public bool control(ILGThinQ d, JObject body)
        {
            onConsole?.Invoke("control " + (d != null ? d.deviceId : null) + " - " + body?.ToString(Formatting.None));
            // A refused token, a null device or body, or no API client sends nothing.
            if (d == null || body == null || refused) return false;
            LGThinQApi api = apiClient;
            if (api == null) return false;
            JToken answer = api.request("POST", "/devices/" + d.deviceId + "/control", body, true);
            // A failed command is reported through onError, and the re-read below is still queued.
            if (answer == null)
            {
                string name = (d as SOLNOTECBaseDevice)?.Name ?? d.deviceId;
                onError?.Invoke("the " + name + " did not answer the command (" + api.why() + ")");
            }
            // Without the push, state would change only on the next refresh, so a read is queued
            // two seconds later; with the push, the change arrives as a state report. The method
            // returns at once either way.
            if (!isPushing)
            {
                string id = d.deviceId;
                int serial;
                lock (linkLock) { serial = linkSerial; }
                System.Threading.ThreadPool.QueueUserWorkItem(delegate (object state) { try { System.Threading.Thread.Sleep(2000); if (!isStale(serial)) read(id); } catch (Exception e) { onException?.Invoke("control", e); } });
            }
            // True only when the service answered the command.
            return answer != null;
        }

        /// <summary>Reads an endpoint and returns the answer as text.</summary>
        /// <param name="endpoint">The endpoint to read</param>
        public string Raw(string endpoint)
        {
            onConsole?.Invoke("raw " + endpoint);
            // Falls back to the client's failure text, then to an empty string when there is no
            // client.
            return apiClient?.get(endpoint)?.ToString() ?? apiClient?.why() ?? string.Empty;
        }

        #endregion

        #region Push

        /// <summary>Opens the push: finds the MQTT server, registers the route,
        /// gets a certificate when none is kept, registers the appliances and
        /// connects over TLS. Any failing step schedules a retry.</summary>
        /// <param name="serial">The number this link was handed when it began</param>
        void startPush(int serial)
        {
            onConsole?.Invoke("frt");
            try
            {
                LGThinQApi api = apiClient;
                if (api == null || isStale(serial)) return;
                string server; int port;
                // Each failing step up to the certificate schedules a push retry; a stale link
                // just returns.
                if (!mqttEndpoint(api, out server, out port)) { schedulePushRetry(serial); return; }
                JObject route = new JObject { ["method"] = "thinq.mqtt.route", ["deviceType"] = "TV", ["type"] = "push", ["list"] = true };
                if (api.request("POST", "/client/route", route, false) == null)
                {
                    onError?.Invoke("the account's route did not answer (" + api.why() + ")");
                    schedulePushRetry(serial); return;
                }
                if (isStale(serial)) return;
                List<string> list;
                lock (linkLock) { list = topics.ToList(); }
                // The kept certificate is reused only when the certificate, the key and at least
                // one topic are all present. Otherwise a new one is blessed.
                X509Certificate2 certificate = certificatePem.Length > 0 && privateKeyPem.Length > 0 && list.Count > 0 ? SOLNOTECPem.certificate(certificatePem, privateKeyPem, onConsole, onException) : null;
                if (certificate == null)
                {
                    if (bless(api)) certificate = SOLNOTECPem.certificate(certificatePem, privateKeyPem, onConsole, onException);
                    if (certificate == null) { schedulePushRetry(serial); return; }
                }
                if (isStale(serial)) return;
                // The client and every appliance with devices are registered before the connection
                // is opened.
                registerPush(serial);
                SOLNOTECTcp socket = new SOLNOTECTcp();
                // TLS uses the server's host name and the kept client certificate, and the socket
                // is set to reconnect on its own.
                socket.useTls = true;
                socket.tlsHost = server;
                socket.tlsCertificate = certificate;
                socket.autoReconnect = true;
                socket.reconnectDelay = 60;
                socket.connectTimeout = 10;
                socket.traceRx = false;
                socket.onConsole = onConsole;
                socket.onException = onException;
                // A failed TLS handshake counts toward the three refusals after which the
                // certificate is dropped.
                socket.onTlsFailed = delegate (Exception error) { pushRefused(serial); };
                SOLNOTECMqtt channel = new SOLNOTECMqtt();
                channel.clientId = clientId;
                // cleanSession false asks the broker to keep the session across reconnects.
                channel.cleanSession = false;
                channel.keepAlive = 60;
                channel.onConsole = onConsole;
                channel.onException = onException;
                // onReady captures this channel, so pushReady subscribes on the channel that
                // became ready.
                channel.onReady = delegate () { pushReady(serial, channel); };
                channel.onMessage = handleMessage;
                channel.onRefused = delegate (string reason) { onError?.Invoke("the push was refused (" + reason + ")"); };
                // The channel sends through this socket; its second delegate runs reconnectLater
                // for this socket and server.
                channel.LinkTransport(bytes => socket.TxSend(bytes), () => reconnectLater(serial, socket, server, port));
                // The socket's events drive the channel: connect, received bytes, and a drop
                // reported as the link going away.
                socket.onConnected = channel.transportOpened;
                socket.onRx = channel.transportReceived;
                socket.onDisconnected = () => channel.transportClosed("the link went away");
                lock (linkLock)
                {
                    // A Link or Dispose that happened while this push was being built wins, and
                    // the unused channel and socket are disposed.
                    if (serial != linkSerial || halted) { channel.Dispose(); socket.Dispose(); return; }
                    // pushRetries resets once the push is installed, not when it becomes ready.
                    pushSocket = socket; pushChannel = channel; pushRetries = 0;
                    pushResetTimer?.Dispose();
                    // The repeating timer is tied to this serial, so resetPush does nothing for an
                    // old link.
                    pushResetTimer = new SOLNOTECTimer(delegate () { resetPush(serial); }, 60 * 60 * 24, true, false);
                }
                // The connect runs outside linkLock.
                socket.Link(server, port, false);
            }
            catch (Exception e) { onException?.Invoke("frt", e); }
        }

        /// <summary>Cuts the push socket off and connects it again after a
        /// minute, while it is still the current one and the push is not ready.</summary>
        /// <param name="serial">The number this link was handed when it began</param>
        /// <param name="socket">The push socket</param>
        /// <param name="server">The MQTT server</param>
        /// <param name="port">The MQTT port</param>
        void reconnectLater(int serial, SOLNOTECTcp socket, string server, int port)
        {
            onConsole?.Invoke("frw");
            // UnLink runs on the thread pool, so this callback returns without waiting on the
            // socket.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate (object state) { socket.UnLink(); });
            lock (linkLock)
            {
                // Only the current socket of the current link gets a delayed reconnect.
                if (serial != linkSerial || halted || !ReferenceEquals(socket, pushSocket)) return;
                reconnectTimer?.Dispose();
                reconnectTimer = new SOLNOTECTimer(delegate ()
                {
                    bool again;
                    // Checked again when the timer fires. If the push became ready meanwhile or
                    // the socket was replaced, nothing is done.
                    lock (linkLock) { again = serial == linkSerial && !halted && ReferenceEquals(socket, pushSocket) && !isPushing; }
                    if (again) socket.Link(server, port, false);
                }, 60, false, false);
            }
        }

        /// <summary>The MQTT server and port - the set one, or the one the
        /// account names - with 8883 when no port is given.</summary>
        /// <param name="api">The account</param>
        /// <param name="server">The server's host</param>
        /// <param name="port">The server's port</param>
        bool mqttEndpoint(LGThinQApi api, out string server, out int port)
        {
            onConsole?.Invoke("mqttEndpoint");
            server = string.Empty;
            port = 8883;
            string url = mqttHost;
            // An empty mqttHost asks the account's /route for its mqttServer.
            if (string.IsNullOrEmpty(url))
            {
                url = (string)api.get("/route")?["mqttServer"] ?? string.Empty;
                if (url.Length == 0)
                {
                    onError?.Invoke("the account's push server did not answer (" + api.why() + ")");
                    return false;
                }
            }
            // A bare host gets the mqtts scheme so Uri can parse it: "h:8884" yields host h and
            // port 8884, while a host with no port gives no port and 8883 stays.
            if (!url.Contains("://")) url = "mqtts://" + url;
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            server = uri.Host;
            if (uri.Port > 0) port = uri.Port;
            // False when the url cannot be parsed or names no host.
            return server.Length > 0;
        }

        /// <summary>Signs a new key at the service and keeps the certificate,
        /// the key and the topics it answers with.</summary>
        /// <param name="api">The account</param>
        bool bless(LGThinQApi api)
        {
            onConsole?.Invoke("blessAccount");
            string csr, key;
            // A new 2048-bit key and a certificate request are made locally; only the request is
            // sent.
            if (!SOLNOTECPem.csr("pat", out csr, out key, 2048, onConsole, onException)) return false;
            // The request's PEM is turned into DER and then into base64 for the body.
            JObject body = new JObject { ["deviceType"] = "TV", ["csr"] = Convert.ToBase64String(SOLNOTECPem.der(csr, "CERTIFICATE REQUEST")) };
            JToken answer = api.request("POST", "/client/mqtt/bless", body, false);
            // The certificate and gateways are read from the answer's cmd object when there is
            // one, and from the answer itself otherwise.
            JToken result = answer?["cmd"] ?? answer;
            string certificate = (string)result?["token"] ?? string.Empty;
            List<string> list = (result?["gateways"] as JArray)?.Select(j => ((string)j ?? string.Empty).Trim()).Where(s => s.Length > 0).ToList() ?? new List<string>();
            // Both a certificate and at least one gateway are needed. A missing certificate
            // reports the client's failure text.
            if (certificate.Length == 0 || list.Count == 0) { onError?.Invoke("the account's bless did not answer (" + (certificate.Length == 0 ? api.why() : "it came back thin") + ")"); return false; }
            // The three values are replaced together under linkLock, then saved so a restore can
            // reuse them without blessing again.
            lock (linkLock) { certificatePem = certificate; privateKeyPem = key; topics = list; }
            save();
            return true;
        }

        /// <summary>On the third refusal in a row drops the kept certificate and
        /// opens the push again.</summary>
        /// <param name="serial">The number this link was handed when it began</param>
        void pushRefused(int serial)
        {
            onConsole?.Invoke(string.Format("frx {0}", refusals + 1));
            lock (linkLock)
            {
                if (serial != linkSerial || halted) return;
                // The first two refusals in a row are only counted. The third clears the
                // certificate and key but keeps the topics.
                if (++refusals < 3) return;
                refusals = 0; certificatePem = string.Empty; privateKeyPem = string.Empty;
            }
            // Saved so a restore also starts without the dropped certificate.
            save();
            // The teardown runs on the thread pool because this is called from the socket's
            // onTlsFailed and disposes that same socket.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate (object state)
            {
                System.Action close;
                lock (linkLock)
                {
                    // The serial is checked again since a Link or Dispose may have come in before
                    // the work item ran.
                    if (serial != linkSerial || halted) return;
                    SOLNOTECMqtt channel = pushChannel;
                    SOLNOTECTcp socket = pushSocket;
                    pushChannel = null;
                    pushSocket = null;
                    if (channel != null) channel.onClosed = null;
                    close = () => { channel?.Dispose(); socket?.Dispose(); };
                }
                close();
                // With the certificate cleared, startPush blesses a new one before connecting.
                startPush(serial);
            });
        }

        /// <summary>Registers the client for the push and subscribes each known
        /// appliance.</summary>
        /// <param name="serial">The number this link was handed when it began</param>
        void registerPush(int serial)
        {
            onConsole?.Invoke("updatePush");
            LGThinQApi api = apiClient;
            if (api == null) return;
            // The answer of the client registration is not checked; the appliance subscriptions
            // follow regardless.
            api.request("POST", "/push", null, false);
            List<string> ids;
            // The keys are copied so the loop runs without holding dataLock.
            lock (dataLock) { ids = deviceTypes.Keys.ToList(); }
            foreach (string id in ids)
            {
                if (isStale(serial)) return;
                subscribeDevice(api, id);
            }
        }

        /// <summary>Subscribes one appliance's push and events.</summary>
        /// <param name="api">The account</param>
        /// <param name="id">The service's number for the appliance</param>
        void subscribeDevice(LGThinQApi api, string id)
        {
            onConsole?.Invoke("subscribeDevice " + id);
            // A DUPLICATED error means the subscription already exists and is not logged. Any
            // other failure is only logged and does not stop the event subscription.
            if (api.request("POST", "/push/" + id + "/subscribe", null, false) == null && api.errorCode != "DUPLICATED")
            {
                onConsole?.Invoke("push of " + id + " failed: " + api.why());
            }
            // The event subscription asks for every target level.
            JObject body = new JObject { ["subscription"] = new JObject { ["targetLevel"] = "ALL", ["hours"] = 4464 } };
            if (api.request("POST", "/event/" + id + "/subscribe", body, false) == null && api.errorCode != "DUPLICATED")
            {
                onConsole?.Invoke("events of " + id + " failed: " + api.why());
            }
        }

        /// <summary>Registers the push again, once a day.</summary>
        /// <param name="serial">The number this link was handed when it began</param>
        void resetPush(int serial)
        {
            onConsole?.Invoke("mqttReset");
            try
            {
                // Exceptions are caught so the repeating timer's callback never throws.
                if (!isStale(serial)) registerPush(serial);
            }
            catch (Exception e) { onException?.Invoke("mqttReset", e); }
        }

        /// <summary>Subscribes the topics once the push is ready and, on every
        /// ready after the first, refreshes the appliances.</summary>
        /// <param name="serial">The number this link was handed when it began</param>
        /// <param name="channel">The push's channel</param>
        void pushReady(int serial, SOLNOTECMqtt channel)
        {
            onConsole?.Invoke("frs");
            // A ready channel shows the certificate was accepted, so the refusal count starts
            // over.
            refusals = 0;
            List<string> list;
            lock (linkLock) { list = topics.ToList(); }
            // Topics are subscribed with QoS 1 on every ready, including after reconnects.
            foreach (string topic in list) channel.Subscribe(topic, 1);
            // The first ready of a link skips the refresh because finishLink has just read
            // everything. Later readies refresh on the thread pool to pick up what changed while
            // the push was down.
            if (!readyOnce) { readyOnce = true; return; }
            System.Threading.ThreadPool.QueueUserWorkItem(delegate (object state) { try { if (!isStale(serial)) refreshAndRetry(serial); } catch (Exception e) { onException?.Invoke("amj", e); } });
        }

        /// <summary>Handles a push message: a state report is merged into the
        /// kept state, an alert goes to the operator, and other notices start a
        /// refresh.</summary>
        /// <param name="topic">The topic the message came in on</param>
        /// <param name="message">The message's text</param>
        void handleMessage(string topic, string message)
        {
            onConsole?.Invoke("frt " + topic + " - " + message);
            try
            {
                // Messages are dropped while halted and when the text does not start as a JSON
                // object.
                if (halted || string.IsNullOrEmpty(message) || message[0] != '{') return;
                JObject json = JObject.Parse(message);
                // lgedmType picks the handling; kinds not listed below are ignored.
                string kind = (string)json["lgedmType"] ?? string.Empty;
                string id = (string)json["deviceId"] ?? string.Empty;
                switch (kind)
                {
                    case "D":
                        JToken data = json["data"];
                        if (data == null || id.Length == 0) return;
                        lock (dataLock)
                        {
                            JToken old;
                            states.TryGetValue(id, out old);
                            // The kept state is cloned, the clone merged and the entry replaced,
                            // so an object handed out earlier is never changed in place. The first
                            // report is stored as a clone.
                            states[id] = old == null ? data.DeepClone() : merge(old.DeepClone(), data);
                            fresh[id] = true;
                        }
                        // updateDevices runs after dataLock is left, since buildValues takes it
                        // again.
                        updateDevices(id);
                        break;
                    case "M":
                        // reportData carries the alert's text, and deviceType is passed on as the
                        // report name.
                        raiseAlert(id, (string)json["deviceType"] ?? string.Empty, (string)json["reportData"] ?? string.Empty);
                        break;
                    case "file":
                    case "noti":
                    case "event":
                        int serial;
                        // The serial is taken now, so the queued refresh quits if a new link
                        // begins before it runs.
                        lock (linkLock) { serial = linkSerial; }
                        System.Threading.ThreadPool.QueueUserWorkItem(delegate (object state)
                        {
                            try
                            {
                                // A file notice also renews the appliance's subscriptions, but
                                // only once the refresh has read the list.
                                if (!refreshAndRetry(serial) || isStale(serial)) return;
                                LGThinQApi api = apiClient;
                                if (kind == "file" && api != null && id.Length > 0) subscribeDevice(api, id);
                            }
                            catch (Exception e) { onException?.Invoke("amj", e); }
                        });
                        break;
                }
            }
            catch (Exception e) { onException?.Invoke("frt", e); }
        }

        /// <summary>Puts an alert to the device it is from - the hood's fan or
        /// light when the report names one, the appliance's first device
        /// otherwise.</summary>
        /// <param name="id">The service's number for the appliance</param>
        /// <param name="report">The report's name</param>
        /// <param name="text">The report's words</param>
        void raiseAlert(string id, string report, string text)
        {
            onConsole?.Invoke("frt " + id + " - " + report + " - " + text);
            // An alert with no text is dropped.
            if (text.Length == 0) return;
            List<SOLNOTECBaseDevice> list = devicesOf(id);
            // A report ending in .fan goes to the device whose part wrapper is HOOD_FAN_SPEED, and
            // one ending in .light to HOOD_LAMP. Anything else, or a report with no such device,
            // goes to the appliance's first device.
            SOLNOTECBaseDevice target = list.FirstOrDefault(i => report.EndsWith(".fan") && ((ILGThinQ)i).part.wrapper == "HOOD_FAN_SPEED")
                ?? list.FirstOrDefault(i => report.EndsWith(".light") && ((ILGThinQ)i).part.wrapper == "HOOD_LAMP")
                ?? list.FirstOrDefault();
            if (target == null) return;
            string msg = LGThinQValues.words(text);
            // Only appliance devices keep the last alert and its local time.
            if (target is SOLNOTECApplianceDevice appliance) { appliance.lastAlert = msg; appliance.lastAlertTime = DateTime.Now; }
            onAlert?.Invoke(target, msg);
            // onUpdate follows onAlert, so the stored alert is put out with the device.
            onUpdate?.Invoke(target);
        }

        #endregion

        /// <summary>Merges a state report into the kept state: objects key by
        /// key, arrays of entries by their id, anything else replaced.</summary>
        internal static JToken merge(JToken kept, JToken update)
        {
            // Objects merge key by key: a key absent or null in the kept state takes a clone of
            // the new value, otherwise the two merge recursively. The kept object is changed in
            // place, so callers pass a clone.
            if (kept is JObject keptObject && update is JObject updateObject) { foreach (JProperty p in updateObject.Properties()) { JToken old = keptObject[p.Name]; keptObject[p.Name] = old == null || old.Type == JTokenType.Null ? p.Value.DeepClone() : merge(old, p.Value); } return keptObject; }
            if (kept is JArray keptArray)
            {
                // A single-object update is treated as a one-entry list.
                List<JToken> items = update is JArray ? ((JArray)update).ToList() : new List<JToken> { update };
                // If any entry is not an object, an array update replaces the kept array, and
                // anything else leaves it as it is.
                if (items.Any(v => !(v is JObject))) return update is JArray ? update.DeepClone() : kept;
                foreach (JToken item in items)
                {
                    // Entries match by entryId. With kept [{"attribute":"a","v":1}], the update
                    // {"attribute":"a","v":2} merges to give v 2, while {"attribute":"b"} is
                    // appended. Entries with no id share the null key and match the first such
                    // entry.
                    string key = entryId(item);
                    JToken match = keptArray.FirstOrDefault(v => entryId(v) == key);
                    if (match == null) keptArray.Add(item.DeepClone());
                    else merge(match, item);
                }
                return keptArray;
            }
            // Scalars, and kind mismatches such as an object over a scalar, take a clone of the
            // update.
            return update.DeepClone();
        }

        /// <summary>The id of an entry.</summary>
        /// <param name="entry">The entry to pick the id out of</param>
        static string entryId(JToken entry)
        {
            // The id is function.attribute, else attribute, else targetLevel. It is null for a
            // non-object or when none of these is set.
            return entry is JObject o ? ((string)o["function"]?["attribute"] ?? (string)o["attribute"] ?? (string)o["targetLevel"]) : null;
        }
    }
}
