/*
 * Joins one SOLNOTECNexia driver to a running cloud replacement for a test, and records what the
 * driver reports through its callbacks in lists and a counter. StartCloud binds the replacement to
 * a free loopback port and rewrites the static brand roots, so the latest cloud started decides
 * where every later Link goes. A second session can share a cloud by passing it in. CloudRecord
 * and Setting read and change the replacement's records under the same lock on Account that the
 * server holds while answering.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using NexiaCloud;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

// The brands' roots are shared by every test
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLNOTEC.Tests
{
    // A SOLNOTECNexia and the cloud replacement it talks to, with what the driver reports
    public sealed class CloudSession : IDisposable
    {
        public const string User = "owner@example.com";
        public const string Password = "winter-2026";

        /// <summary>
        /// Not readonly, so a test can swap in a restarted cloud.
        /// </summary>
        public NexiaCloudServer Cloud;
        public readonly string Brand;
        public readonly SOLNOTECNexia Nexia = new SOLNOTECNexia();
        public readonly List<CPLLCHVACDevice> Added = new List<CPLLCHVACDevice>();
        public readonly List<CPLLCHVACDevice> Updated = new List<CPLLCHVACDevice>();
        public readonly List<string> Errors = new List<string>();
        public readonly List<string> Tokens = new List<string>();
        public int InvalidLogins;

        public CloudSession(string brand = SOLNOTECNexia.cNexia, NexiaCloudServer cloud = null)
        {
            Brand = brand;
            Cloud = cloud ?? StartCloud(brand);
            Nexia.onAdd = Added.Add;
            // Locked because timed polling may report from another thread while the test reads the
            // list.
            Nexia.onUpdate = device => { lock (Updated) Updated.Add(device); };
            Nexia.onError = Errors.Add;
            Nexia.onToken = Tokens.Add;
            Nexia.onInvalidLogin = () => InvalidLogins++;
        }

        // Starts the replacement on a free loopback port and points the brand's root, alone, at it
        public static NexiaCloudServer StartCloud(string brand = SOLNOTECNexia.cNexia)
        {
            // Binding to port 0 makes the system pick a free port. The listener is stopped again
            // so the replacement can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            NexiaCloudServer cloud = new NexiaCloudServer(port);
            // Each Brands value is a string array holding the root URL at index 1. Every root is
            // first sent to a fixed loopback address, then only the chosen brand is pointed at the
            // replacement. The change is process-wide and lasts until the next StartCloud.
            foreach (string[] root in SOLNOTECNexia.Brands.Values)
            {
                root[1] = "http://127.0.0.1:9";
            }
            SOLNOTECNexia.Brands[brand][1] = cloud.Url;
            return cloud;
        }

        public bool Link(string password = Password, string token = "")
        {
            return Nexia.Link(Brand, User, password, token);
        }

        public NexiaHVAC Zone(string id)
        {
            return Nexia.Devices[id];
        }

        public JsonObject CloudRecord(int id)
        {
            // Puts each thermostat ahead of its zones, so thermostat ids such as 2001 and zone ids
            // such as 1 are both found. First throws when no record has the id.
            return Cloud.Thermostats.SelectMany(thermostat => thermostat["remote_functions"].AsArray().Prepend(thermostat))
                .First(record => (int)record["id"] == id).AsObject();
        }

        // The current value of a setting of a cloud record, or sets it
        public string Setting(int id, string type, JsonNode value = null)
        {
            // Taken so a test edit never interleaves with a command the server is applying.
            lock (Cloud.Account)
            {
                JsonNode setting = CloudRecord(id)["settings"].AsArray().First(item => (string)item["type"] == type);
                if (value != null)
                {
                    // A JsonNode can have only one parent, so the value must be a fresh node, such
                    // as one made from a string.
                    setting["current_value"] = value;
                }
                // Gives the bare value text, for example HEAT, or 0 for a number.
                return setting["current_value"].ToString();
            }
        }

        public void Dispose()
        {
            // The driver is disposed before its cloud.
            Nexia.Dispose();
            Cloud.Dispose();
        }
    }
}
