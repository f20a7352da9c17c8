/*
 * Checks that each NexiaHVAC command writes the expected setting into the cloud record and updates
 * the unit's own state. It also checks the static helpers and the building of choice tables on
 * hand-made records that need no cloud.
 */
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class NexiaCommandTests
    {
        private static CloudSession Linked()
        {
            CloudSession s = new CloudSession();
            Assert.True(s.Link());
            return s;
        }

        private static (double, double) Setpoints(CloudSession s, int zone)
        {
            // Reads a zone's two setpoints from the cloud record as doubles.
            System.Text.Json.Nodes.JsonNode status = s.CloudRecord(zone)["zone_status"];
            return ((double)status["heat_setpoint"], (double)status["cool_setpoint"]);
        }

        [Fact]
        public void sendModeCommand_SetsTheZoneModeAndAuxHeat()
        {
            using CloudSession s = Linked();
            NexiaHVAC living = s.Zone("2001_1");
            foreach (string mode in new[] { "Off", "Cool", "Auto", "Heat" })
            {
                living.sendModeCommand(mode);
                // Each mode label is written upper-cased to the zone's zone_mode, and the label
                // becomes currentMode.
                Assert.Equal(mode.ToUpperInvariant(), s.Setting(1, SOLNOTECNexia.cEndpointZoneMode));
                Assert.Equal(mode, living.currentMode);
            }

            NexiaHVAC bedroom = s.Zone("2001_2");
            bedroom.sendModeCommand(NexiaHVAC.cAux);
            // Aux turns on emergency_heat on thermostat 2001, not on the zone, and sets the zone
            // to HEAT. Any other mode turns it off again.
            Assert.Equal(("on", "HEAT"), (s.Setting(2001, SOLNOTECNexia.cSettingEmergencyHeat), s.Setting(2, SOLNOTECNexia.cEndpointZoneMode)));
            Assert.Equal(NexiaHVAC.cAux, bedroom.currentMode);
            bedroom.sendModeCommand("Cool");
            Assert.Equal(("off", "COOL"), (s.Setting(2001, SOLNOTECNexia.cSettingEmergencyHeat), s.Setting(2, SOLNOTECNexia.cEndpointZoneMode)));

            int updates = s.Updated.Count;
            // An unknown label reports no update.
            bedroom.sendModeCommand("Dry");
            Assert.Equal(updates, s.Updated.Count);
        }

        [Fact]
        public void sendFanCommand_SetsEachOfferedFanMode()
        {
            using CloudSession s = Linked();
            NexiaHVAC living = s.Zone("2001_1");
            foreach (KeyValuePair<string, string> fan in living.fanModes.Reverse())
            {
                living.sendFanCommand(fan.Key);
                // Each fan label writes its mapped value to thermostat 2001's fan_mode.
                Assert.Equal(fan.Value, s.Setting(2001, SOLNOTECNexia.cEndpointFan));
                Assert.Equal(fan.Key, living.currentFanMode);
            }
        }

        [Fact]
        public void sendSmartCommand_SetsTheRunModeAndPreset()
        {
            using CloudSession s = Linked();
            NexiaHVAC bedroom = s.Zone("2001_2");
            Assert.Equal("Away", bedroom.currentSmart);
            bedroom.sendSmartCommand(NexiaHVAC.cSchedule);
            // Schedule sets run_mode to run_schedule and the preset to 0, Sleep sets preset 3, and
            // Hold sets permanent_hold with preset 0.
            Assert.Equal(("run_schedule", "0"), (s.Setting(2, SOLNOTECNexia.cEndpointScheduleStateToggle), s.Setting(2, SOLNOTECNexia.cEndpointScheduleState)));
            Assert.Equal(NexiaHVAC.cSchedule, bedroom.currentSmart);
            bedroom.sendSmartCommand("Sleep");
            Assert.Equal("3", s.Setting(2, SOLNOTECNexia.cEndpointScheduleState));
            Assert.Equal("Sleep", bedroom.currentSmart);
            bedroom.sendSmartCommand(NexiaHVAC.cHold);
            Assert.Equal(("permanent_hold", "0"), (s.Setting(2, SOLNOTECNexia.cEndpointScheduleStateToggle), s.Setting(2, SOLNOTECNexia.cEndpointScheduleState)));
            Assert.Equal(NexiaHVAC.cHold, bedroom.currentSmart);
        }

        [Fact]
        public void Setpoints_StayOnTheGridAndADeadbandApart()
        {
            using CloudSession s = Linked();
            NexiaHVAC living = s.Zone("2001_1");
            // 73.4 rounds to 73, and cool is pushed up to 76 to keep the 3-degree gap. Setting
            // cool to 74 then pulls heat down to 71.
            living.setHeatTemp(73.4);
            Assert.Equal((73, 76), Setpoints(s, 1));
            living.setCoolTemp(74);
            Assert.Equal((71, 74), Setpoints(s, 1));
            Assert.Equal((71, 74), (living.heat.value, living.cool.value));

            lock (s.Cloud.Account)
            {
                // Sets setpoints only 1 apart and the mode to AUTO, then polls so the unit sees
                // both before setAutoTemp.
                s.CloudRecord(1)["zone_status"]["heat_setpoint"] = 70;
                s.CloudRecord(1)["zone_status"]["cool_setpoint"] = 71;
            }
            s.Setting(1, SOLNOTECNexia.cEndpointZoneMode, "AUTO");
            s.Nexia.Poll();
            living.setAutoTemp(72);
            Assert.Equal((70, 74), Setpoints(s, 1));

            // The Celsius zone snaps 21.3 to the half-degree 21.5 and moves cool to 24.
            s.Zone("2002_3").setHeatTemp(21.3);
            Assert.Equal((21.5, 24), Setpoints(s, 3));
        }

        private static NexiaHVAC Unit(string thermostat, string zone)
        {
            // A fresh, unlinked driver serves as owner. JObject.Parse accepts the single-quoted
            // JSON used here.
            return new NexiaHVAC(new SOLNOTECNexia(), JObject.Parse(thermostat), JObject.Parse(zone));
        }

        [Fact]
        public void DeviceKey_ToDouble_Round_AndFlatten()
        {
            JObject thermostat = JObject.Parse("{'id':123}");
            // Zone id 1 is joined to its thermostat id as 123_1, while id 300 and the string id z9
            // stand alone, and a missing id gives an empty key.
            Assert.Equal("123_1", NexiaHVAC.DeviceKey(thermostat, JObject.Parse("{'id':1}")));
            Assert.Equal("300", NexiaHVAC.DeviceKey(thermostat, JObject.Parse("{'id':300}")));
            Assert.Equal("z9", NexiaHVAC.DeviceKey(thermostat, JObject.Parse("{'id':'z9'}")));
            Assert.Equal(string.Empty, NexiaHVAC.DeviceKey(thermostat, new JObject()));

            // Numbers and numeric strings convert, while JSON null and words give null.
            Assert.Equal(72.5, NexiaHVAC.ToDouble("72.5"));
            Assert.Equal(5, NexiaHVAC.ToDouble(5));
            Assert.Null(NexiaHVAC.ToDouble(JValue.CreateNull()));
            Assert.Null(NexiaHVAC.ToDouble("warm"));

            // Without a zone_levels restriction, rounding is to whole degrees: 71.5 gives 72. A
            // celsius restriction rounds to halves: 21.25 gives 21.5 and 21.2 gives 21.0.
            Assert.Equal(72, Unit("{'id':1}", "{'id':1}").Round(71.5));
            NexiaHVAC celsius = Unit("{'id':1,'restrictions':[{'name':'zone_levels','selected':'celsius'}]}", "{'id':1}");
            Assert.Equal((21.5, 21.0), (celsius.Round(21.25), celsius.Round(21.2)));

            JArray devices = JArray.Parse("[{'id':1},[{'id':2},[{'id':3}]],5]");
            Assert.Equal(new[] { 1, 2, 3 }, SOLNOTECNexia.Flatten(devices).Select(device => (int)device["id"]));
        }

        [Fact]
        public void Choices_ComeFromWhatTheThermostatOffers()
        {
            NexiaHVAC bare = Unit("{'id':1}", "{'id':1}");
            // Without settings, the four basic modes are still offered, but no fan or smart
            // choices.
            Assert.Equal(new[] { "Off", "Heat", "Cool", "Auto" }, bare.modes.Keys);
            Assert.Empty(bare.fanModes);
            Assert.Empty(bare.smartModes);

            NexiaHVAC offered = Unit(
                "{'id':1,'settings':[{'type':'fan_mode','options':[{'header':true,'label':'Fan','value':'x'},{'label':'Auto','value':'auto'}," +
                "{'label':'Auto','value':'on'},{'label':'Low','value':'low','disabled':true}]}]}",
                "{'id':1,'settings':[{'type':'zone_mode','options':[{'label':'Heat','value':'HEAT'},{'label':'Emergency','value':'EMERGENCY_HEAT'}]}," +
                "{'type':'run_mode','options':[{'label':'Hold','value':'hold'}]}," +
                "{'type':'preset_selected','options':[{'label':'None','value':0},{'label':'Home','value':1}]}]}");
            // Emergency heat is listed under the aux label. For fan options, the header and the
            // disabled option are skipped, and a repeated label keeps its first value.
            Assert.Equal(new Dictionary<string, string> { { "Heat", "HEAT" }, { NexiaHVAC.cAux, "EMERGENCY_HEAT" } }, offered.modes);
            Assert.Equal(new Dictionary<string, string> { { "Auto", "auto" } }, offered.fanModes);
            // Schedule comes first, the run_mode options follow, and the presets come last as
            // strings, without the None preset.
            Assert.Equal(new Dictionary<string, string> { { "Schedule", "schedule" }, { "Hold", "hold" }, { "Home", "1" } }, offered.smartModes);
        }
    }
}
