/*
 * Runs the driver's account handling against a fresh cloud replacement per test. It covers linking
 * and the devices and token it yields, refused and unanswered logins, reuse of a saved token,
 * Retry, single and timed polls, offline marking, Dispose, console routing and brand roots. Each
 * CloudSession starts its own cloud from accounts.json unless it is handed one, so state changed
 * in one test never reaches another.
 */
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class NexiaAccountTests
    {
        [Fact]
        public void Link_AddsEachZoneAndSavesTheToken()
        {
            using CloudSession s = new CloudSession();
            Assert.True(s.Link());
            // One device is added per zone across both locations, in cloud order.
            Assert.Equal(new[] { "Living Room", "Bedroom", "Cabin" }, s.Added.Select(device => device.Name));
            NexiaHVAC living = (NexiaHVAC)s.Added[0];
            // The first zone's reading, setpoints and mode label come straight from its cloud
            // record.
            Assert.Equal((70, 68, 75, "Heat"), (living.currentTemp, living.heat.value, living.cool.value, living.currentMode));
            Assert.Equal(new[] { "Off", "Heat", "Cool", "Auto", NexiaHVAC.cAux }, living.modes.Keys);
            Assert.Equal(new[] { "Auto", "On", "Circulate" }, living.fanModes.Keys);
            Assert.Equal(new[] { "Schedule", "Hold", "Home", "Away", "Sleep" }, living.smartModes.Keys);
            // The saved token is one string of parts joined by |. Its fourth part is the user
            // name, and no part may be empty.
            string[] token = s.Tokens.Single().Split('|');
            Assert.Equal(CloudSession.User, token[3]);
            Assert.All(token, part => Assert.NotEmpty(part));
        }

        [Fact]
        public void Link_RefusesEmptyAndWrongCredentials()
        {
            using CloudSession s = new CloudSession();
            // An empty password counts as an invalid login just as a wrong one does, and neither
            // adds a device.
            Assert.False(s.Nexia.Link(s.Brand, CloudSession.User, string.Empty));
            Assert.Equal(1, s.InvalidLogins);
            Assert.False(s.Link("wrong"));
            Assert.Equal(2, s.InvalidLogins);
            Assert.True(s.Nexia.isRefused);
            Assert.Contains(s.Errors, error => error.Contains("login refused"));
            Assert.Empty(s.Added);
        }

        [Fact]
        public void Link_ReusesTheSavedTokenUntilTheCloudForgetsIt()
        {
            using CloudSession first = new CloudSession();
            first.Link();
            string saved = first.Tokens.Single();
            using CloudSession again = new CloudSession(first.Brand, first.Cloud);
            Assert.True(again.Link(token: saved));
            Assert.Empty(again.Tokens);

            using CloudSession restarted = new CloudSession();
            Assert.True(restarted.Link(token: saved));
            Assert.NotEqual(saved, restarted.Tokens.Single());
            Assert.StartsWith(saved.Split('|')[0] + "|", restarted.Tokens[0]);
        }

        [Fact]
        public void Retry_ReopensTheLastLinkOnly()
        {
            using CloudSession s = new CloudSession();
            // Retry needs an earlier Link, and Dispose forgets it.
            Assert.False(s.Nexia.Retry());
            s.Link();
            Assert.True(s.Nexia.Retry());
            s.Nexia.Dispose();
            Assert.False(s.Nexia.Retry());
        }

        [Fact]
        public void Refresh_BringsCloudChangesToOnUpdate()
        {
            using CloudSession s = new CloudSession();
            s.Link();
            lock (s.Cloud.Account)
            {
                // Changed under the server's lock. One Poll must then report only this zone, not
                // all three.
                s.CloudRecord(1)["temperature"] = 71;
            }
            s.Nexia.Poll();
            Assert.Equal(71, Assert.Single(s.Updated).currentTemp);

            s.Setting(2, SOLNOTECNexia.cEndpointZoneMode, "HEAT");
            s.Zone("2001_2").sync();
            Assert.Equal("Heat", s.Zone("2001_2").currentMode);

            // A one-second period and Retry start timed polling. The loop waits at most 50 × 100
            // ms = 5 s for the change to arrive.
            s.Nexia.pollingSeconds = 1;
            s.Nexia.Retry();
            s.Setting(3, SOLNOTECNexia.cEndpointZoneMode, "OFF");
            for (int wait = 0; wait < 50 && s.Zone("2002_3").currentMode != "Off"; wait++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal("Off", s.Zone("2002_3").currentMode);
            Assert.Contains(s.Zone("2002_3"), s.Updated);
        }

        [Fact]
        public void Poll_MarksUnitsOfflineOnceOnTheSecondPollWithoutAnswer()
        {
            using CloudSession s = new CloudSession();
            s.Link();
            s.Cloud.Dispose();
            // With the cloud gone, the first unanswered poll reports nothing. The second marks all
            // three zones offline, and the third adds no further updates, so the count stays 3.
            s.Nexia.Poll();
            Assert.Empty(s.Updated);
            s.Nexia.Poll();
            s.Nexia.Poll();
            Assert.Equal(3, s.Updated.Count);
            Assert.All(s.Nexia.Devices.Values, device => Assert.False(device.isAvailable));
        }

        [Fact]
        public void Dispose_StopsPollingAndLaterCalls()
        {
            using CloudSession s = new CloudSession();
            s.Nexia.pollingSeconds = 1;
            s.Link();
            s.Nexia.Dispose();
            s.Setting(1, SOLNOTECNexia.cEndpointZoneMode, "OFF");
            // 2.5 s covers two polling periods, so any timed poll left running would have reported
            // the changed mode.
            Thread.Sleep(2500);
            s.Nexia.Poll();
            Assert.False(s.Nexia.Retry());
            Assert.Empty(s.Updated);
        }

        [Fact]
        public void SetConsole_ReachesDriverClientPollingAndDevices()
        {
            using CloudSession s = new CloudSession();
            s.Link();
            List<string> lines = new List<string>();
            // Set after Link, yet it must reach the driver, its HTTP client, its polling and each
            // device.
            s.Nexia.setConsole(lines.Add);
            s.Nexia.Poll();
            foreach (string source in new[] { "SOLNOTECNexia.", "SOLNOTECHttp.", "SOLNOTECPolling.", "NexiaHVAC " })
            {
                Assert.Contains(lines, line => line.StartsWith(source));
            }
        }

        [Theory]
        [InlineData(SOLNOTECNexia.cTrane, SOLNOTECNexia.cTrane)]
        [InlineData(SOLNOTECNexia.cAmericanStandard, SOLNOTECNexia.cAmericanStandard)]
        [InlineData(SOLNOTECNexia.cNexia, "Other Brand")]
        public void Link_TalksToTheBrandsRoot(string root, string brand)
        {
            using CloudSession s = new CloudSession(root);
            // An unknown brand name is expected to use the default brand's root.
            Assert.True(s.Nexia.Link(brand, CloudSession.User, CloudSession.Password));
        }

        [Fact]
        public void Login_RefusalAndNoAnswerBackoffHoldUntilTheProgramRetries()
        {
            using CloudSession s = new CloudSession();
            s.Link("wrong");
            // While login is refused, Poll reports the refusal again and Retry stays false. Only a
            // new Link with the right password succeeds.
            s.Nexia.Poll();
            Assert.False(s.Nexia.Retry());
            Assert.True(s.Nexia.isRefused);
            Assert.Equal(2, s.Errors.Count(error => error.Contains("login refused")));
            Assert.True(s.Link());

            using CloudSession down = new CloudSession();
            down.Cloud.Dispose();
            Assert.False(down.Link());
            Assert.False(down.Nexia.isRefused);
            // The restarted cloud gets a new port and takes over the brand root. Poll still does
            // not sign in, and only Retry does.
            down.Cloud = CloudSession.StartCloud();
            down.Nexia.Poll();
            Assert.Empty(down.Tokens);
            Assert.True(down.Nexia.Retry());
        }
    }
}
