// Working replacement of the thermostat cloud (Nexia, Trane Home, American Standard Home) for
// local runs and tests; it is not the vendor's service. It serves on a loopback port the calls
// that SOLNOTECNexia makes, for the account in accounts.json, and keeps the state that commands
// change until it stops. Start: dotnet run --project stubs/NexiaCloud -- PORT
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace NexiaCloud
{
    public class NexiaCloudServer : IDisposable
    {
        // The account: username, password and locations, each with its thermostat records
        public readonly JsonObject Account;
        public readonly string Url;
        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _tokens = new HashSet<string>();

        public NexiaCloudServer(int port)
        {
            Account = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json"))).AsObject();
            Url = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        public static void Main(string[] args)
        {
            using NexiaCloudServer cloud = new NexiaCloudServer(int.Parse(args[0]));
            Console.WriteLine("Thermostat cloud replacement listening on " + cloud.Url);
            Thread.Sleep(Timeout.Infinite);
        }

        // The thermostat records of every location
        public IEnumerable<JsonObject> Thermostats
        {
            get
            {
                return Account["locations"].AsArray().SelectMany(location => location["devices"].AsArray()).Select(device => device.AsObject());
            }
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                int status;
                JsonObject answer;
                try
                {
                    JsonObject body = JsonNode.Parse(new StreamReader(context.Request.InputStream).ReadToEnd()).AsObject();
                    lock (Account)
                    {
                        (status, answer) = Answer(context.Request.Url.AbsolutePath, context.Request.Headers["X-Nexia-Authorization"], body);
                    }
                }
                catch (Exception e)
                {
                    (status, answer) = Error(400, e.Message);
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        }

        private (int, JsonObject) Answer(string path, string token, JsonObject body)
        {
            if (path == "/oauth2/token")
            {
                if ((string)body["username"] != (string)Account["username"] || (string)body["password"] != (string)Account["password"])
                {
                    return Error(401, "invalid username or password");
                }
                string access = Guid.NewGuid().ToString("N");
                _tokens.Add(access);
                return (200, new JsonObject { ["success"] = true, ["data"] = new JsonObject { ["access_token"] = access, ["refresh_token"] = Guid.NewGuid().ToString("N") } });
            }
            if (token == null || !_tokens.Contains(token))
            {
                return Error(401, "not signed in");
            }

            JsonArray locations = Account["locations"].AsArray();
            if (path == "/mobile/v1/devices/info")
            {
                return Locations(locations.Select(location => new JsonObject { ["locationId"] = location["locationId"].DeepClone(), ["name"] = location["name"].DeepClone() }));
            }
            if (path == "/mobile/v1/locations/fetch")
            {
                JsonNode location = locations.FirstOrDefault(item => (string)item["locationId"] == (string)body["locId"]);
                if (location == null)
                {
                    return Error(404, "no such location");
                }
                JsonArray devices = new JsonArray(location["devices"].AsArray().Select(device => Record(device.AsObject())).ToArray());
                return Locations(new[] { new JsonObject { ["locationId"] = location["locationId"].DeepClone(), ["devices"] = devices } });
            }

            // A command: /mobile/thermostats/ID/SETTING or /mobile/zones/ID/SETTING
            string[] parts = path.Split('/');
            if (parts.Length == 5 && parts[1] == "mobile")
            {
                foreach (JsonObject thermostat in Thermostats)
                {
                    JsonNode target = parts[2] == "thermostats" ? thermostat
                        : parts[2] == "zones" ? thermostat["remote_functions"].AsArray().FirstOrDefault(zone => zone["id"].ToString() == parts[3])
                        : null;
                    if (target == null || target["id"].ToString() != parts[3])
                    {
                        continue;
                    }
                    JsonNode argument = body["functions"][0]["argument"];
                    if (parts[2] == "zones" && parts[4] == "setpoints")
                    {
                        target["zone_status"]["heat_setpoint"] = argument["heat_setpoint"].DeepClone();
                        target["zone_status"]["cool_setpoint"] = argument["cool_setpoint"].DeepClone();
                    }
                    else
                    {
                        JsonNode setting = target["settings"].AsArray().FirstOrDefault(item => (string)item["type"] == parts[4]);
                        if (setting == null)
                        {
                            return Error(404, "no such setting");
                        }
                        setting["current_value"] = argument["value"].DeepClone();
                    }
                    return (200, new JsonObject { ["success"] = true, ["data"] = Record(thermostat) });
                }
            }
            return Error(404, "not found");
        }

        // A thermostat record as it is served: the state with the action link of each setting
        private JsonObject Record(JsonObject thermostat)
        {
            JsonObject record = thermostat.DeepClone().AsObject();
            AddActions(record, "thermostats");
            foreach (JsonNode zone in record["remote_functions"].AsArray())
            {
                AddActions(zone, "zones");
                zone["actions"] = Action(zone, "zones", "setpoints");
            }
            return record;
        }

        private void AddActions(JsonNode owner, string kind)
        {
            foreach (JsonNode setting in owner["settings"].AsArray())
            {
                setting["actions"] = Action(owner, kind, (string)setting["type"]);
            }
        }

        private JsonObject Action(JsonNode owner, string kind, string name)
        {
            return new JsonObject { ["update_" + name] = new JsonObject { ["href"] = Url + "/mobile/" + kind + "/" + owner["id"] + "/" + name, ["method"] = "POST" } };
        }

        private static (int, JsonObject) Locations(IEnumerable<JsonObject> locations)
        {
            JsonArray result = new JsonArray(locations.Select(location => new JsonObject { ["locId"] = "hvac_devices", ["location"] = location }).ToArray());
            return (200, new JsonObject { ["success"] = true, ["data"] = new JsonObject { ["result"] = new JsonObject { ["locations"] = result } } });
        }

        private static (int, JsonObject) Error(int status, string message)
        {
            return (status, new JsonObject { ["success"] = false, ["error"] = message });
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
