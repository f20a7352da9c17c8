/*
 * Connects a control-system program to a thermostat cloud account over HTTPS and keeps its HVAC
 * devices current. OpenSession checks the credentials and builds an HTTP client for the chosen
 * brand. It then logs in through the token endpoint, finds the locations that hold HVAC devices,
 * and fetches each one so that device records become NexiaHVAC objects reported through onAdd and
 * onUpdate. After a successful open, a polling schedule calls Poll, which fetches again and marks
 * devices offline on failure. Commands go through Action, and each answer is either applied at
 * once or followed by a 7-second recovery poll. _syncRoot guards the session and login, _syncPoll
 * guards the timers and the disposed flag, and _syncCommand keeps fetches and commands apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    // Nexia / Trane 'Home' automation cloud for SIMPL# Pro

    // Architecture: HTTPS polling with tokens for authorization to web APIs
    public partial class SOLNOTECNexia : SOLNOTECBaseActions
    {
        // Trane Home / American Standard Home / Nexia
        public const string cTrane = "Trane Home";
        public const string cAmericanStandard = "American Standard Home";
        public const string cNexia = "Nexia";

        public const string cAppVersion = "6.0.0";

        /// <summary>
        /// Each entry maps a brand name to a two-element array: index 0 is sent as the X-MobileId
        /// header and index 1 is the API root passed to the HTTP client. OpenSession stores only
        /// names found here, so _brand always indexes an existing entry.
        /// </summary>
        public static readonly Dictionary<string, string[]> Brands = new Dictionary<string, string[]>
        {
            { cNexia, new string[] { "<nexia-app-id>", "https://myaccount-api.nexia.com" } },
            { cTrane, new string[] { "<trane-app-id>", "https://nession-api.trane.com" } },
            { cAmericanStandard, new string[] { "<american-standard-app-id>", "https://nession-api.americanstandard-hac.com" } }
        };

        /// <summary>
        /// Read without a lock in Poll and Request. It is written under _syncPoll, so StartPolling
        /// and EnableRetry, which check it under that same lock, cannot create a timer after
        /// Dispose.
        /// </summary>
        private volatile bool _disposed = false;
        private readonly object _syncRoot = new object();
        private readonly object _syncPoll = new object();
        private readonly object _syncCommand = new object();
        private string _brand = cNexia;
        private string _username = string.Empty;
        private string _password = string.Empty;
        private string _uuid = string.Empty;
        private string _accessToken = string.Empty;
        private string _refreshToken = string.Empty;
        /// <summary>
        /// Deadline for the next password login after an interrupted one. Login returns false until
        /// UtcNow passes it, and Link or Retry resets it.
        /// </summary>
        private DateTime _refuseUntil = DateTime.MinValue;
        /// <summary>
        /// Cached by Discover, which skips the network while the list is non-empty. OpenSession
        /// clears it only when the brand or the username changes.
        /// </summary>
        private List<string> _locationIds = new List<string>();
        private SOLNOTECHttp _api;
        private SOLNOTECPolling _polling;
        private SOLNOTECTimer _recover;
        /// <summary>
        /// Becomes true once OpenSession adopts credentials. Poll and Retry do nothing while it is
        /// false.
        /// </summary>
        private bool _opening = false;
        /// <summary>
        /// Set when the server refuses the login. Login and Poll stop until OpenSession clears it
        /// through Link or Retry.
        /// </summary>
        private bool _refused = false;
        /// <summary>
        /// Set by Request when the last outcome was Later or NoAnswer. Poll uses it to tolerate one
        /// such failure before marking devices offline.
        /// </summary>
        private bool _unavailable = false;
        private int _pollingSeconds = 120;
        /// <summary>
        /// Counts failed polls in the current unavailable streak. It resets on a successful poll or
        /// a new session.
        /// </summary>
        private int _unavailablePolls = 0;

        public bool isRefused
        {
            get
            {
              return _refused;
            }
        }

        /// <summary>
        /// Only StartPolling reads this, so a new value takes effect at the next successful
        /// OpenSession. Zero or a negative value leaves the program without scheduled polls.
        /// </summary>
        public override int pollingSeconds
        {
            get
            {
                return _pollingSeconds;
            }
            set
            {
                _pollingSeconds = value;
            }
        }

        // Token for must-persist variables
        public Action<string> onToken;
        public string token
        {
            get
            {
                // ApplyToken splits this on TOKEN_SEPARATOR by position: uuid, access token, refresh
                // token, username. The field order must match those indices.
                return _uuid + TOKEN_SEPARATOR + _accessToken + TOKEN_SEPARATOR + _refreshToken +
                    TOKEN_SEPARATOR + _username;
            }
        }

        /// <summary>
        /// Falls back to the Nexia root when _brand is not a Brands key. OpenSession passes the
        /// result to the new client's Link call.
        /// </summary>
        public string rootUrl
        {
            get
            {
                if (!Brands.ContainsKey(_brand))
                {
                    return Brands[cNexia][1];
                }
                return Brands[_brand][1];
            }
        }

        private Dictionary<string, NexiaHVAC> _devices = new Dictionary<string, NexiaHVAC>();
        public Dictionary<string, NexiaHVAC> Devices
        {
            get
            {
                return _devices;
            }
        }
        private void SetDevices(Dictionary<string, NexiaHVAC> input)
        {
            _devices = input;
        }

        // Console logging for the program interface utilities
        public void setConsole(Action<string> console)
        {
            // Associates this, the device collection, and live leaves with the logger
            onConsole = console;
            // The HTTP client and poller copy onConsole when they are created, so the checks below
            // only update instances that already exist.
            onConsole?.Invoke("SOLNOTECNexia.setConsole()");

            if (_api != null)
            {
                _api.onConsole = console;
            }
            if (_polling != null)
            {
                _polling.onConsole = console;
            }

            // Holds the dictionary so DeviceRead cannot add a device while the loop enumerates it.
            lock (Devices)
            {
                foreach (NexiaHVAC device in Devices.Values)
                {
                    device.onConsole = console;
                }
            }
        }


        // Entry point for control system
        // Opt-in models supply the brand, account, and uuid token
        public bool Link(string brand, string username, string password, string token = "")
        {
            onConsole?.Invoke(string.Format("SOLNOTECNexia.Link(brand={0}, username={1}, pollingSeconds={2})",
                brand, username, pollingSeconds));
            // Link has no guard on the current state: every call cancels polling, rebuilds the
            // client and runs the full open sequence.
            return OpenSession(brand, username, password, token);
        }

        // Program-initiated retry that resets auto-retry backoff window
        public bool Retry()
        {
            onConsole?.Invoke("SOLNOTECNexia.Retry(username=" + _username);
            // Retry only works after Link has adopted a session. It resends the stored brand,
            // username and password, so OpenSession treats it as the same session: held tokens and
            // cached locations stay, and only the refusal and the backoff are cleared.
            if (!_opening || _disposed)
            {
                return false;
            }
            return OpenSession(_brand, _username, _password, token);
        }

        /// <summary>
        /// Returns true only when login, discovery and the first device fetch all succeed and the
        /// object was not disposed meanwhile. Every failure after onBegin marks the known devices
        /// offline.
        /// </summary>
        private bool OpenSession(string brand, string username, string password, string token)
        {
            onConsole?.Invoke(string.Format("SOLNOTECNexia.OpenSession(brand={0}, username={1})",
                brand, username));
            if (_disposed)
            {
                return false;
            }

            try
            {

                onBegin?.Invoke();

                // Stops the scheduled poller before anything else so a timed Poll does not run
                // while the client and credentials are being replaced.
                Cancel();
                isLinked = false; // Prevents polling through recovery
                string user = (username ?? string.Empty).Trim();
                string pass = (password ?? string.Empty);
                // An empty username or password drops credentials, tokens and the client, and sets
                // _opening to false so later Poll and Retry calls do nothing. _uuid, _brand and
                // the cached locations are kept.
                if (user.Length == 0 || pass.Length == 0)
                {
                    // Supports the invalid login path of the driver
                    lock (_syncRoot)
                    {
                        _opening = false;
                        _username = string.Empty;
                        _password = string.Empty;
                        _refreshToken = string.Empty;
                        _accessToken = string.Empty;
                        _refused = false;
                        if (_api != null)
                        {
                            _api.Dispose();
                            _api = null;
                        }
                    }
                    onInvalidLogin?.Invoke();
                    AccessoryMarkOffline();
                    onEnd?.Invoke();
                    return false;
                }

                string root;
                bool ready;
                lock (_syncRoot)
                {
                    if (_disposed) // Disposed within the syncroot
                    {
                        return false;
                    }
                    // A null or unknown brand becomes cNexia; for example, brand "Acme" opens the
                    // Nexia root.
                    root = Brands.ContainsKey(brand ?? string.Empty) ? brand : cNexia;
                    // True only when a session is already open with the same brand and exactly the
                    // same username and password. In that case the token argument is ignored and
                    // the held tokens continue.
                    bool same = _opening && root == _brand && user == _username && pass == _password;
                    // Every Link and Retry clears the refusal and backoff.
                    _refused = false;
                    _refuseUntil = DateTime.MinValue;
                    // Chooses and announces the session credentials
                    if (!same)
                    {
                        ApplyToken(token, user);
                    }

                    // Stale location IDs only matter to the same account
                    if (!same)
                    {
                        // The username is compared here without regard to case. A change of letter
                        // case alone keeps the cached locations, while `same` compares
                        // case-sensitively, so the tokens are still re-read from the token
                        // argument.
                        if (root != _brand || !user.Equals(_username, StringComparison.OrdinalIgnoreCase))
                        {
                            _locationIds.Clear();
                        }
                    }

                    // Adopts the new session
                    _brand = root;
                    _username = user;
                    _password = pass;
                    _opening = true;
                    // ApplyToken takes the uuid from the first token field, which may be empty. A
                    // new GUID then becomes the client_id for every call and reaches the program
                    // through onToken after the next fresh login.
                    if (_uuid.Length == 0)
                    {
                        _uuid = Guid.NewGuid().ToString();
                    }

                    if (_api != null)
                    {
                        _api.Dispose();
                    }
                    // A new client per session means its default headers start from the current
                    // brand and tokens set by ApplyAPIHeaders.
                    _api = new SOLNOTECHttp(false, false);
                    _api.onConsole = onConsole;
                    _api.onException = onException;
                    _api.Link(rootUrl, 20, "application/json");
                    _api.AddAcceptHeader("application/json");
                    ApplyAPIHeaders();
                    // With &&, Discover runs only after a successful login. Discover's request
                    // does not lock again because this block already holds _syncRoot.
                    ready = Login(false) && Discover();
                }

                // UpdateDevices runs after _syncRoot is released. It takes _syncCommand and then
                // _syncRoot per request, the same order Action uses.
                if (!ready || !UpdateDevices())
                {
                    AccessoryMarkOffline();
                    onEnd?.Invoke();
                    return false;
                }

                // Resets the unavailable poll count
                lock (_syncRoot)
                {
                    _unavailablePolls = 0;
                }

                // Begins the normal polling schedule
                StartPolling();
                // Reports false if Dispose ran while the session was opening.
                isLinked = !_disposed;
                onEnd?.Invoke();
                return isLinked;
            }
            catch (Exception e)
            {
                // Any exception yields false. The cleanup sits in its own try so a failure while
                // marking devices offline is reported rather than thrown from Link or Retry.
                onException?.Invoke("SOLNOTECNexia.OpenSession()", e);
                try
                {
                    AccessoryMarkOffline();
                    onEnd?.Invoke();
                }
                catch (Exception ex)
                {
                    onException?.Invoke("SOLNOTECNexia.OpenSession.Cleanup()", ex);
                }
            }
            return false;
        }

        // Applies a restored token, or starts a new login
        private void ApplyToken(string token, string username)
        {
            // Reads the persisted token by position. For a token whose four fields are u1, A, R
            // and bob, username Bob keeps uuid u1 with tokens A and R, because the comparison
            // ignores case. Username alice keeps uuid u1 but clears both tokens, forcing a
            // password login. A missing or short token leaves the uuid empty or taken from the
            // first field, with no tokens.
            onConsole?.Invoke("SOLNOTECNexia.ApplyToken(username=" + username);
            string[] parts = (token ?? string.Empty).Trim().Split(TOKEN_SEPARATOR.ToCharArray());
            bool same = parts.Length > 3 && parts[3].Trim().Equals(username, StringComparison.OrdinalIgnoreCase);
            _uuid = parts.Length > 0 ? parts[0].Trim() : string.Empty;
            _accessToken = same ? parts[1].Trim() : string.Empty;
            _refreshToken = same ? parts[2].Trim() : string.Empty;
        }

        public override void Dispose()
        {
            onConsole?.Invoke("SOLNOTECNexia.Dispose()");

            // Setting the flag under _syncPoll ensures StartPolling and EnableRetry see it before
            // the timers below are disposed.
            lock (_syncPoll)
            {
                _disposed = true;
            }

            Cancel();
            CancelRecover();
            // Disposing the client under _syncRoot waits for any login, discovery or exclusive
            // request that holds the lock to finish.
            lock (_syncRoot)
            {
                _opening = false;
                if (_api != null)
                {
                    _api.Dispose();
                    _api = null;
                }
            }

            isLinked = false;
        }

        #region HTTPS Client
        // Applies the headers common to every Nexia call
        private void ApplyAPIHeaders()
        {
            // Called before the password login, when both tokens are empty, and again after new
            // tokens arrive, so the authorization headers always match the current tokens.
            onConsole?.Invoke("SOLNOTECNexia.ApplyAPIHeaders()");
            if (_api == null)
            {
                return;
            }

            _api.AddDefaultHeader("X-Nexia-3rd-Party-Id", "ios");
            // Per-brand key header
            _api.AddDefaultHeader("X-MobileId", Brands[_brand][0]);
            // Supplies authorization headers
            _api.AddDefaultHeader("X-Nexia-Authorization", _accessToken);
            _api.AddDefaultHeader("X-Nexia-Refresh-Token", _refreshToken);
        }

        // Runs the Nexia token flow, reusing a held session unless forced
        private bool Login(bool force)
        {
            // Guards run in order: held tokens, then the refusal flag, then the backoff deadline.
            // Held tokens are trusted without a network check; an expired token shows up as a
            // refusal in Request, which then calls Login(true).
            onConsole?.Invoke("SOLNOTECNexia.Login(force=" + force + ")");
            if (_api == null)
            {
                return false;
            }

            // Continues the held session when no forced reauthentication is needed
            if (!force && _refreshToken.Length > 0 && _accessToken.Length > 0)
            {
                return true;
            }
            // Only a Link or a Retry clears this flag.
            if (_refused)
            {
                onInvalidLogin?.Invoke();
                return false;
            }
            if (DateTime.UtcNow < _refuseUntil)
            {
                onConsole?.Invoke("SOLNOTECNexia.refuse.resume=" + _refuseUntil);
                return false;
            }

            // Discards the stale tokens before reauthenticating
            _refreshToken = string.Empty;
            _accessToken = string.Empty;

            // Sets the token request headers
            ApplyAPIHeaders();

            // One call establishes both tokens
            JObject postOAuth = _api.postJSON<JObject>("/oauth2/token", new Dictionary<string, object>
            {
                { "username", _username },
                { "password", _password },
                { "access_token", new string[] { } },
                { "refresh_token", new string[] { } },
                { "user_id", null },
                { "mobile_id", null },
                { "client_id", _uuid },
                { "grant_type", "password" },
                { "device", "ios" },
                { "includeDeviceIDs", false }
            }, 1);

            // isOnline follows whether the server answered at all, so a refused login still counts
            // as online.
            HttpOutcome outcome = _api.Outcome;
            int status = _api.Status;
            isOnline = _api.Answered;
            JObject payload = postOAuth?["data"] as JObject;
            // The login succeeds only when the outcome is Ok, the success flag is true, the data
            // node exists and both tokens are non-empty. Anything short of that falls through to
            // the refusal checks below.
            if (outcome == HttpOutcome.Ok && postOAuth != null)
            {
                // Success requires both the success flag and the data node
                bool success = postOAuth.Value<bool?>("success") == true;
                if (success && payload != null)
                {
                    _accessToken = payload["access_token"]?.ToString() ?? string.Empty;
                    _refreshToken = payload["refresh_token"]?.ToString() ?? string.Empty;

                    if (_accessToken.Length > 0 && _refreshToken.Length > 0)
                    {
                        // Applies the headers for the open session
                        ApplyAPIHeaders();

                        // Persists the newly minted tokens alongside the account
                        onToken?.Invoke(token);
                        return true;
                    }
                }
            }

            // Answered refusals stop further logins until the program retries
            if (outcome == HttpOutcome.Ok || outcome == HttpOutcome.Refused ||
                (status >= 300 && status < 500 && status != 429))
            {
                _refused = true;
                string reason = postOAuth?["error"]?.ToString() ?? string.Empty;
                onError?.Invoke(_brand + " - login refused" +
                    (reason.Length > 0 ? " (" + reason + ")" : string.Empty));
                onInvalidLogin?.Invoke();
                return false;
            }

            // Interrupted logins wait ten minutes before the next attempt
            _refuseUntil = DateTime.UtcNow.AddSeconds(600);
            onError?.Invoke(_brand + " - login interrupted: " +
                (status > 0 ? status.ToString() : _api.NoAnswerReason) + ")");
            return false;
        }

        // Discovers assigned locations from the web API
        private bool Discover()
        {
            // Cached IDs return true at once. Otherwise the account's device list is requested
            // through GetAPIData without taking _syncRoot again, since OpenSession already holds
            // it.
            onConsole?.Invoke("SOLNOTECNexia.Discover()");
            if (_locationIds.Count > 0)
            {
                return true;
            }

            JObject getLocations = Request("/mobile/v1/locations", GetAPIData, false);
            JArray locations = getLocations?["data"]?["result"]?["locations"] as JArray;
            if (locations == null)
            {
                return false;
            }

            foreach (JToken location in locations)
            {
                // Only entries whose locId text contains "device" (case-sensitive) are kept, and
                // each locationId is added once even if it appears in several entries.
                string device = location?["locId"]?.ToString() ?? string.Empty;
                string locid = location?["location"]?["locationId"]?.ToString() ?? string.Empty;

                // Adds the location identifier when the location has a HVAC device and has not been captured
                if (device.Contains("device") && locid.Length > 0 && !_locationIds.Contains(locid))
                {
                    _locationIds.Add(locid);
                }
            }
            onConsole?.Invoke("SOLNOTECNexia.Discover.locationIds=" + string.Join("|", _locationIds));
            if (_locationIds.Count == 0)
            {
                onError?.Invoke(_brand + " - account has no HVAC locations");
            }
            return _locationIds.Count > 0;
        }
        // Converts an http url into an API path
        internal string APIPath(string url)
        {
            // Keeps only the path and query without the leading slash. An absolute URL with path
            // /a/b and query ?c=1 gives "a/b?c=1", and a relative "/a/b" gives "a/b".
            Uri parsed;
            if (Uri.TryCreate(url ?? string.Empty, UriKind.Absolute, out parsed))
            {
                return parsed.PathAndQuery.TrimStart('/');
            }
            return (url ?? string.Empty).TrimStart('/');
        }

        // Wraps a request, optionally holding the account lock
        private JObject Request(string label, Func<JObject> issue, bool exclusive)
        {
            // With exclusive set, _syncRoot is held across Login and the call, so OpenSession
            // cannot swap the client or tokens in the middle of the request.
            onConsole?.Invoke("SOLNOTECNexia.Request(label=" + label);
            if (!exclusive)
            {
                return Request(label, issue);
            }

            // syncRoot held to keep login changes outside of the request
            lock (_syncRoot)
            {
                return Request(label, issue);
            }
        }

        // Issues a request, renewing the login once when refused
        private JObject Request(string label, Func<JObject> issue)
        {
            // The label is only used in log and error text; the issue delegate decides what is
            // actually sent.
            onConsole?.Invoke("SOLNOTECNexia.Request(" + label);
            if (_api == null || _disposed)
            {
                return null;
            }

            // Logs in when no session is held
            if (!Login(false))
            {
                // A failed login clears _unavailable, so the next failed Poll marks devices
                // offline right away instead of tolerating one failure.
                _unavailable = false;
                return null;
            }

            // At most two tries. For example, a Refused outcome or a 302 on the first try forces a
            // new login and sends again; a second refusal is reported through onError and returns
            // null.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                JObject answer = issue();
                HttpOutcome outcome = _api.Outcome;
                int status = _api.Status;
                isOnline = outcome == HttpOutcome.Ok;

                // A success clears the unavailable flag
                if (isOnline)
                {
                    _unavailable = false;
                    return answer;
                }

                // Refused credentials are retried once with a renewed login
                bool refused = outcome == HttpOutcome.Refused || (status >= 300 && status < 400);

                // Delayed or unanswered requests mark the service unavailable
                _unavailable = outcome == HttpOutcome.Later || outcome == HttpOutcome.NoAnswer;

                if (refused && attempt == 0)
                {
                    onConsole?.Invoke(label + " refused=" + status);
                    if (!Login(true))
                    {
                        return null;
                    }
                    continue;
                }

                // A Later outcome is only logged, because Poll already tolerates the first
                // unavailable failure.
                if (outcome == HttpOutcome.Later)
                {
                    onConsole?.Invoke(label + " quietPost=" + status);
                }
                else
                {
                    onError?.Invoke(_brand + " - " + label + " failed: " +
                        (status > 0 ? status.ToString() : _api.NoAnswerReason) + ")");
                }
                return null;
            }
            return null;
        }

        // Retrieves HVAC information for each location
        private bool UpdateDevices()
        {
            // Fetches each location in turn. A missing locations array aborts with false, but
            // locations processed before it stay applied. Exceptions are reported and also return
            // false.
            onConsole?.Invoke("SOLNOTECNexia.UpdateDevices()");
            try
            {
                // Reads the discovered locations under the account lock
                List<string> ids;
                lock (_syncRoot)
                {
                    // Copies the list so the lock is not held across network calls and Discover or
                    // OpenSession cannot change it mid-loop.
                    ids = _locationIds.ToList();
                }
                if (ids.Count == 0)
                {
                    return false;
                }

                // syncCommand serializes fetches against command actions
                lock (_syncCommand)
                {
                    foreach (string id in ids)
                    {
                        JArray locations = Request("/mobile/v1/locations/" + id, () =>
                            _api.postJSON<JObject>("/mobile/v1/locations/fetch",
                                new Dictionary<string, object>
                                {
                                    { "locId", id },
                                    { "client_id", _uuid }
                                }), true)?["data"]?["result"]?["locations"] as JArray;
                        if (locations == null)
                        {
                            return false;
                        }

                        // Supplies the list of thermostats encapsulated by the location
                        JToken location = locations.FirstOrDefault(item =>
                            (item?["locId"]?.ToString() ?? string.Empty).Contains("device"))?["location"];
                        JArray devices = location as JArray;
                        if (devices == null)
                        {
                            devices = (location as JObject)?["devices"] as JArray;
                        }
                        if (devices != null)
                        {
                            foreach (JObject device in Flatten(devices))
                            {
                                LocationRead(device);
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECNexia.UpdateDevices()", e);
                return false;
            }
        }
        #endregion HTTPS Client

        #region Device
        // Creates or refreshes NexiaHVAC device objects from location records
        // Nexia locations may contain multiple controlled devices
        internal void LocationRead(JObject remoteData)
        {
            // Every entry in remote_functions is read as one device. Entries that are not JSON
            // objects are skipped, and a record without the array adds nothing.
            onConsole?.Invoke("SOLNOTECNexia.LocationRead(locationid=" +
                remoteData?["locationId"] + ")");

            JArray remote = remoteData?["remote_functions"] as JArray;
            if (remote == null)
            {
                return;
            }
            foreach (JObject function in remote.OfType<JObject>())
            {
                DeviceRead(remoteData, function);
            }
        }

        // Processes the remote functions assocated to a single device
        private void DeviceRead(JObject remoteData, JObject remoteFn)
        {
            NexiaHVAC device;
            // The key comes from both the location record and the function entry; an empty key
            // means the pair cannot be tracked and is ignored.
            string key = NexiaHVAC.DeviceKey(remoteData, remoteFn);
            onConsole?.Invoke("SOLNOTECNexia.DeviceRead.key=" + key);
            if (key.Length == 0)
            {
                return;
            }
            bool add;
            // Creation is done under the Devices lock so two reads of the same key cannot add it
            // twice. ApplyState runs after the lock is released.
            lock (Devices)
            {
                add = !Devices.TryGetValue(key, out device);
                if (add)
                {
                    device = new NexiaHVAC(this, remoteData, remoteFn);
                    device.onConsole = onConsole;
                    device.onException = onException;
                    Devices[key] = device;
                }
            }

            // Applies the remote function data to the new or existing device
            bool changed = device.ApplyState(remoteData, remoteFn);

            // A new device is reported only through onAdd, even when ApplyState also reported a
            // change.
            if (add)
            {
                onConsole?.Invoke(string.Format("SOLNOTECNexia.DeviceRead.add={0}", device));
                onAdd?.Invoke(device);
                return;
            }
            if (changed)
            {
                onUpdate?.Invoke(device);
            }
            return;
        }

        // Updates a single NexiaHVAC device
        private void DeviceRead(NexiaHVAC device, JObject remoteData)
        {
            // Applies a command answer. An answer holding a full remote_functions array is read
            // like a poll record; otherwise a success answer updates this one device.
            onConsole?.Invoke("SOLNOTECNexia.DeviceRead(device=" + device?.Name);
            // Defensively guards against a nested remote function object
            JObject payload = remoteData?["data"] as JObject;
            // Answers whose data node has fewer than three properties, or has none at all, go
            // straight to the recovery poll; for example, a data node with only success and
            // message.
            if (payload != null && payload.Count >= 3)
            {
                if (payload["remote_functions"] is JArray)
                {
                    LocationRead(payload);
                    return;
                }
                if (payload["success"] != null && device != null &&
                    device.ApplyState(null, payload))
                {
                    onUpdate?.Invoke(device);
                    return;
                }
            }
            // Any answer not applied here, including one that ApplyState finds unchanged, triggers a
            // recovery poll in 7 seconds.
            EnableRetry();
        }
        #endregion Device

        #region Polling
        // Starts polling base on pollingSeconds property
        private void StartPolling()
        {
            // Replaces any running poller with a new one that calls Poll every pollingSeconds. The
            // backoffMaximum of 60 is set on each new instance.
            onConsole?.Invoke("SOLNOTECNexia.StartPolling(pollingSeconds=" + pollingSeconds + ")");
            if (pollingSeconds <= 0)
            {
                return;
            }
            lock (_syncPoll)
            {
                if (_disposed)
                {
                    return;
                }
                if (_polling != null)
                {
                    _polling.Dispose();
                }
                _polling = new SOLNOTECPolling();
                _polling.onConsole = onConsole;
                _polling.onException = onException;
                _polling.onTimedout = Poll;
                _polling.backoffMaximum = 60;
                _polling.Start(pollingSeconds);
            }
        }

        // Stops the polling timer
        private void Cancel()
        {
            onConsole?.Invoke("SOLNOTECNexia.Cancel()");
            // The poller is detached under the lock and disposed outside it, so the lock is held
            // only briefly and Poll then sees a null _polling.
            SOLNOTECPolling held;
            lock (_syncPoll)
            {
                held = _polling;
                _polling = null;
            }
            if (held != null)
            {
                held.Dispose();
            }
        }

        // Enables the device recovery polling (7 seconds)
        private void EnableRetry()
        {
            // Disposes any pending recovery timer first, so repeated unapplied answers keep at
            // most one recovery poll pending.
            onConsole?.Invoke("SOLNOTECNexia.EnableRetry()");
            lock (_syncPoll)
            {
                if (_disposed)
                {
                    return;
                }
                if (_recover != null)
                {
                    _recover.Dispose();
                }
                _recover = new SOLNOTECTimer(Poll, 7, false, false);
            }
        }

        // Disables the device recovery polling
        private void CancelRecover()
        {
            onConsole?.Invoke("SOLNOTECNexia.CancelRecover()");
            lock (_syncPoll)
            {
                if (_recover != null)
                {
                    _recover.Dispose();
                }
                _recover = null;
            }
        }

        public void Poll()
        {
            // Called by both the scheduled poller and the recovery timer, so a recovery poll also
            // reports success or failure to the schedule.
            onConsole?.Invoke("SOLNOTECNexia.Poll()");
            if (_disposed || !_opening)
            {
                return;
            }
            if (_refused)
            {
                // Polling stops while the credentials are refused
                Cancel();
                return;
            }
            bool answered = UpdateDevices();
            bool mark;
            lock (_syncRoot)
            {
                if (answered)
                {
                    // A successful poll closes the unavailable streak
                    _unavailablePolls = 0;
                }
                // Trace: a failed poll with _unavailable false marks offline at once. With
                // _unavailable true and a count of 0, it does not mark and the count becomes 1;
                // the next such failure sees 1, marks offline, and the count becomes 2.
                mark = !answered && (!_unavailable || _unavailablePolls++ > 0);
            }
            if (mark)
            {
                AccessoryMarkOffline();
            }
            // A local copy is needed because Cancel may set _polling to null from another thread.
            SOLNOTECPolling schedule = _polling;
            if (schedule == null)
            {
                return;
            }
            if (answered)
            {
                schedule.Succeeded();
                return;
            }
            schedule.Failed();
        }

        /// <summary>
        /// The list is copied under the lock, then only devices still available are flipped. Each
        /// device gets onUpdate once per transition, and repeated calls send no new notices.
        /// </summary>
        private void AccessoryMarkOffline()
        {
            onConsole?.Invoke("SOLNOTECNexia.AccessoryMarkOffline()");
            List<NexiaHVAC> thermostats;
            lock (Devices)
            {
                thermostats = Devices.Values.ToList();
            }
            foreach (NexiaHVAC device in thermostats.Where(item => item.isAvailable))
            {
                device.isAvailable = false;
                onUpdate?.Invoke(device);
            }
        }

        #endregion Polling

        #region Action
        // Sends a command to a thermostat through its remote function URL
        // Command (and ultimate failure) is separated from the polling
        internal bool Action(NexiaHVAC device, string label, string url, string method, object value)
        {
            // Returns true whenever the server answered, even if the answer could not be applied
            // and a recovery poll was scheduled instead. It returns false for an empty URL, no
            // answer, or an exception.
            onConsole?.Invoke("SOLNOTECNexia.Action(device=" + device?.Name + " - " + label + " - " + url);
            // Supports a show command on a device that has no matching actions
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            try
            {
                string path = APIPath(url);
                // The "cForceUpdate" method sends value 1 with the argument. Every other method
                // sends 0.
                bool force = string.Equals(method, "cForceUpdate", StringComparison.OrdinalIgnoreCase);
                // Holding _syncCommand keeps a poll's fetch from interleaving with the command and
                // its answer handling. The exclusive request then also takes _syncRoot in the same
                // order UpdateDevices uses.
                lock (_syncCommand)
                {
                    JObject answer = Request(label, () => _api.postJSON<JObject>(path,
                        new Dictionary<string, object>
                        {
                            {
                                "functions",
                                new List<object>
                                {
                                    new Dictionary<string, object>
                                    {
                                        { "argument", value },
                                        { "value", force ? 1 : 0 }
                                    }
                                }
                            }
                        }), true);
                    if (answer == null)
                    {
                        onError?.Invoke(_brand + " - " + device?.Name + " - " + label + " command not received");
                        return false;
                    }
                    DeviceRead(device, answer);
                }
                return true;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECNexia.Action+" + label, e);
            }
            return false;
        }
        // Reads the account's locations
        private JObject GetAPIData()
        {
            // Only Discover uses this, through Request, so it gets the same login renewal and
            // error handling as every other call.
            return _api.postJSON<JObject>("/mobile/v1/devices/info",
                new Dictionary<string, object>
                {
                    { "device", "ios" },
                    { "client_id", _uuid }
                }, 2);
        }
        #endregion Action
    }
}
