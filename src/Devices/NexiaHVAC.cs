/*
 * Wraps one Nexia thermostat zone as a SOLNOTEC HVAC device. The constructor reads the thermostat
 * and zone JSON once to build identity, units, the mode, fan and preset tables, and the setpoint
 * ranges. ApplyState later swaps in newer responses, reads every displayed value from their
 * restriction and setting blocks, and compares ToString snapshots to report whether anything
 * changed. The send and set methods look up the raw API value in those tables and hand a URL, HTTP
 * method and body to the controller's Action. URLs come from links in the response when present,
 * else from the controller's URL formats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SOLNOTEC.BaseClass;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Represents a Nexia/Trane thermostat zone and translates API responses into SOLNOTEC commands.
    /// </summary>
    public partial class NexiaHVAC : CPLLCHVACDevice
    {
        /// <summary>Mode name for the Nexia/Trane emergency (auxiliary) heat command.</summary>
        public const string cAux = "Aux Heat";

        /// <summary>Scheduled preset command.</summary>
        public const string cSchedule = "Schedule";

        /// <summary>Manual preset command.</summary>
        public const string cHold = "Hold";

        /// <summary>
        /// Receives every command through Action and every sync through Poll; it is set once and
        /// never replaced.
        /// </summary>
        private readonly SOLNOTECNexia controller;
        /// <summary>
        /// The latest thermostat and zone responses. ApplyState replaces them only with non-null
        /// input, and all the restriction and setting lookups below read them.
        /// </summary>
        private JObject thermostatRootResponse;
        private JObject zoneRootResponse;

        /// <summary>
        /// The order of steps matters: isCentigrade must be set before ConfigureRangesAndSteps
        /// picks its defaults, and the mode tables must exist before ApplyState maps zone values to
        /// command names. hasHumidity is decided only here, from whether indoor_humidity parses as
        /// a number.
        /// </summary>
        internal NexiaHVAC(SOLNOTECNexia controller, JObject thermostatRootResponse, JObject zoneRootResponse)
        {
            this.controller = controller;
            this.thermostatRootResponse = thermostatRootResponse;
            this.zoneRootResponse = zoneRootResponse;
            // A missing thermostat id becomes an empty string, so ThermostatUrl and SerialNumber
            // still get a string.
            thermostatId = thermostatRootResponse?[SOLNOTECNexia.cId]?.ToString() ?? string.Empty;

            ID = DeviceKey(thermostatRootResponse, zoneRootResponse);
            Manufacturer = "Trane";
            Model = FirstAvailableText(thermostatRootResponse, "model") ?? "Nexia";
            SerialNumber = FirstAvailableText(thermostatRootResponse, "serial_number") ?? thermostatId;
            FirmwareVersion = FirstAvailableText(thermostatRootResponse, "firmware") ?? FirstAvailableText(thermostatRootResponse, "module_firmware") ?? string.Empty;
            Name = ResolveName(thermostatRootResponse, zoneRootResponse);
            isCentigrade = ResolveTemperatureUnits(thermostatRootResponse, zoneRootResponse) == "celsius";

            hasThermostat = true;
            hasSync = true;
            useSingleSetPoint = false;
            hasHumidity = ToDouble(thermostatRootResponse?["indoor_humidity"]).HasValue;

            ConfigureModes();
            ConfigureRangesAndSteps();
        }

        /// <summary>
        /// The first entry of each array is the value sent when the server advertises no matching
        /// state. ApplyState also tests runMode against scheduleStates to decide between Schedule
        /// and Hold.
        /// </summary>
        private static readonly string[] holdStates = { SOLNOTECNexia.cStateHold, SOLNOTECNexia.cStatePermanentHold };
        private static readonly string[] scheduleStates = { SOLNOTECNexia.cStateSchedule, SOLNOTECNexia.cStateRunSchedule };

        /// <summary>Nexia thermostat identifier formatted for API URL fragments.</summary>
        public string thermostatId { get; private set; }

        /// <summary>Current raw Nexia zone operating-mode value.</summary>
        public string zoneApi { get; private set; } = string.Empty;

        /// <summary>Current heat setpoint from Nexia, in device units.</summary>
        public double heatApi { get; private set; }

        /// <summary>Current cool setpoint from Nexia, in device units.</summary>
        public double coolApi { get; private set; }

        /// <summary>Nexia deadband setting, in device units.</summary>
        public double deadband { get; private set; } = 3;

        /// <summary>Nexia temperature increment, in device units.</summary>
        public double increment { get; private set; } = 1;

        /// <summary>True when Nexia reports emergency heat as switched on.</summary>
        public bool emergencyHeat { get; private set; }

        /// <summary>Current raw Nexia fan setting.</summary>
        public string fanApi { get; private set; } = string.Empty;

        /// <summary>Current raw Nexia zone/thermostat run mode.</summary>
        public string runMode { get; private set; } = string.Empty;

        /// <summary>Numeric Nexia schedule preset. Zero means no preset is active.</summary>
        public int preset { get; private set; }

        /// <summary>Current Nexia connection status.</summary>
        public string status { get; private set; } = string.Empty;

        /// <summary>Human-readable Nexia thermostat state used by change detection.</summary>
        public override string ToString()
        {
            // ApplyState compares this text before and after parsing, so a value left out of this
            // format never counts as a visible change.
            return string.Format(
                "Name:{0}\r\nzoneApi:{1}\r\nheatApi:{2}\r\ncoolApi:{3}\r\nfanApi:{4}\r\nrunMode:{5}\r\npreset:{6}\r\nemergencyHeat:{7}\r\nhumidity:{8}\r\nisAvailable:{9}\r\nstatus:{10}\r\ncurrentTemp:{11}",
                base.ToString(), zoneApi, heatApi, coolApi, fanApi, runMode, preset, emergencyHeat, humidity, isAvailable, status, currentTemp);
        }

        /// <summary>
        /// Builds the device ID from the zone id. A small integer zone id is likely numbered per
        /// thermostat, so it gets the thermostat id as a prefix. For example, thermostat 123 with
        /// zone 1 gives "123_1", while zone id 98765 gives "98765". A zone with no id yields an
        /// empty key.
        /// </summary>
        internal static string DeviceKey(JObject thermostatResponse, JObject zoneResponse)
        {
            JToken raw = zoneResponse?[SOLNOTECNexia.cId];
            if (raw == null)
            {
                return string.Empty;
            }

            // The 256 limit applies only to JSON integers. A numeric string such as "1" goes to
            // the plain ToString branch.
            if (raw.Type == JTokenType.Integer && raw.Value<long>() < 256)
            {
                return string.Format("{0}_{1}", thermostatResponse?[SOLNOTECNexia.cId], raw);
            }

            return raw.ToString();
        }

        /// <summary>
        /// Prefers the zone name unless it is empty or equals the generic cNameThermostat name. In
        /// that case it uses the thermostat name, and "Nexia" when both are empty, so the result is
        /// never empty.
        /// </summary>
        private static string ResolveName(JObject thermostatResponse, JObject zoneResponse)
        {
            string result = zoneResponse?[SOLNOTECNexia.cName]?.ToString() ?? string.Empty;
            if (result.Length == 0 || result == SOLNOTECNexia.cNameThermostat)
            {
                result = thermostatResponse?[SOLNOTECNexia.cName]?.ToString() ?? string.Empty;
            }
            return result.Length > 0 ? result : "Nexia";
        }

        /// <summary>
        /// Fills modes, fanModes and smartModes from the server's option lists. Dictionary.Add
        /// throws on a repeated key, so each mode name is added at most once, in the order Off,
        /// Heat, Cool, Auto, Aux.
        /// </summary>
        private void ConfigureModes()
        {
            string[] fallbackZoneSequence = { SOLNOTECNexia.cEndpointOff, SOLNOTECNexia.cEndpointHeat, SOLNOTECNexia.cEndpointCool, SOLNOTECNexia.cEndpointAuto };

            onConsole?.Invoke("NexiaHVAC " + Name + ".ConfigureModes");

            // When no zone-mode options are advertised, all four basic modes are offered so the
            // device is still controllable.
            var zoneValues = SelectableZoneValues(ZoneModeRestriction());
            if (zoneValues.Count == 0)
            {
                zoneValues = new List<string>(fallbackZoneSequence);
            }

            // The lookup ignores case but returns the server's own spelling, which is the value
            // later sent back in commands.
            Func<string, string> getZone = value => zoneValues.FirstOrDefault(v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase));

            if (getZone(SOLNOTECNexia.cEndpointOff) != null)
            {
                modes.Add(ModeName(SOLNOTECNexia.cEndpointOff), getZone(SOLNOTECNexia.cEndpointOff));
            }
            if (getZone(SOLNOTECNexia.cEndpointHeat) != null)
            {
                modes.Add(ModeName(SOLNOTECNexia.cEndpointHeat), getZone(SOLNOTECNexia.cEndpointHeat));
            }
            if (getZone(SOLNOTECNexia.cEndpointCool) != null)
            {
                modes.Add(ModeName(SOLNOTECNexia.cEndpointCool), getZone(SOLNOTECNexia.cEndpointCool));
            }
            if (getZone(SOLNOTECNexia.cEndpointAuto) != null)
            {
                modes.Add(ModeName(SOLNOTECNexia.cEndpointAuto), getZone(SOLNOTECNexia.cEndpointAuto));
            }
            if (getZone(SOLNOTECNexia.cEndpointEmergencyHeat) != null)
            {
                modes.Add(cAux, getZone(SOLNOTECNexia.cEndpointEmergencyHeat));
            }
            else if (getZone(SOLNOTECNexia.cEndpointHeat) != null && ThermostatSetting(SOLNOTECNexia.cSettingEmergencyHeat) != null)
            {
                // Emergency heat is a separate thermostat setting here: expose the
                // Aux Heat command and map it to the advertised heat zone mode.
                modes.Add(cAux, getZone(SOLNOTECNexia.cEndpointHeat));
            }

            // The fan options come from the thermostat fan setting, or failing that from the
            // preferences restriction. sendFanCommand and ApplyState use the same source order.
            JObject fanRestriction = ThermostatSetting(SOLNOTECNexia.cEndpointFan) ?? ThermostatRestriction(SOLNOTECNexia.cApiPreferences);
            foreach (var value in SelectableValues(fanRestriction))
            {
                // When two options share a label, the first one wins.
                if (!fanModes.ContainsKey(value.Key))
                {
                    fanModes.Add(value.Key, value.Value);
                }
            }

            // Schedule and Hold are offered only when some scheduling-state restriction exists.
            // Each maps to the first advertised value found in its state array, or to that array's
            // first entry.
            JObject smartRestriction = SchedulingStateRestriction();
            if (smartRestriction != null)
            {
                var smartValues = SelectableZoneValues(smartRestriction);
                smartModes.Add(cSchedule, smartValues.FirstOrDefault(v => scheduleStates.Contains(v)) ?? scheduleStates[0]);
                smartModes.Add(cHold, smartValues.FirstOrDefault(v => holdStates.Contains(v)) ?? holdStates[0]);
            }

            // Add any server-advertised numeric schedule presets.
            foreach (var value in SelectableValues(DeviceStatusRestriction(SOLNOTECNexia.cEndpointScheduleState)))
            {
                // The preset whose label is cPresetOff is never offered as a command, and no
                // numeric preset can override the Schedule or Hold entries.
                if (value.Key != SOLNOTECNexia.cPresetOff && !smartModes.ContainsKey(value.Key))
                {
                    smartModes.Add(value.Key, value.Value);
                }
            }
        }

        /// <summary>
        /// Reads increment, deadband and the heat and cool limits from the zone's available-levels
        /// restriction, or the thermostat's. Any missing number falls back to a unit-dependent
        /// default, for example a 55–90 heat range in Fahrenheit or 13–32 in Celsius.
        /// </summary>
        private void ConfigureRangesAndSteps()
        {
            onConsole?.Invoke("NexiaHVAC " + Name + ".ConfigureRangesAndSteps");

            JObject levels = ZoneRestriction(SOLNOTECNexia.cApiAvailableZoneLevels) ?? ThermostatRestriction(SOLNOTECNexia.cApiAvailableZoneLevels);
            increment = ToDouble(levels?[SOLNOTECNexia.cAPIIncrement]) ?? (isCentigrade ? 0.5 : 1);
            deadband = ToDouble(levels?[SOLNOTECNexia.cAPIDeadBand]) ?? (isCentigrade ? 1.5 : 3);

            heat.min = ToDouble(levels?[SOLNOTECNexia.cAPIHeatMin]) ?? (isCentigrade ? 13 : 55);
            heat.max = ToDouble(levels?[SOLNOTECNexia.cAPIHeatMax]) ?? (isCentigrade ? 32 : 90);
            cool.min = ToDouble(levels?[SOLNOTECNexia.cAPICoolMin]) ?? (isCentigrade ? 16 : 60);
            cool.max = ToDouble(levels?[SOLNOTECNexia.cAPICoolMax]) ?? (isCentigrade ? 37 : 99);
            heat.step = increment;
            cool.step = increment;
            // The auto range is the union of the heat and cool ranges. With the Fahrenheit
            // defaults that is 55–99.
            auto.min = Math.Min(heat.min, cool.min);
            auto.max = Math.Max(heat.max, cool.max);
            auto.step = increment;
        }

        /// <summary>
        /// Returns null for a missing or JSON-null token and for text that does not parse. Strings
        /// are parsed with the invariant culture, so "72.5" gives 72.5 whatever the machine's
        /// locale.
        /// </summary>
        internal static double? ToDouble(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
            {
                return token.Value<double>();
            }

            if (double.TryParse(token.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Looks up a named entry in the available list of the contact-closure restriction and
        /// returns its value text. An empty value becomes null so callers can chain ?? fallbacks.
        /// </summary>
        private static string FirstAvailableText(JObject response, string name)
        {
            var items = FirstAvailableObject(response?[SOLNOTECNexia.cApiRestrictions], SOLNOTECNexia.cName, SOLNOTECNexia.cApiContactClosure)?[SOLNOTECNexia.cApiAvailable] as JArray;
            string result = items?.FirstOrDefault(t => string.Equals(t?[SOLNOTECNexia.cApiName]?.ToString(), name, StringComparison.OrdinalIgnoreCase))?[SOLNOTECNexia.cAPIOnOffValue]?.ToString();
            return string.IsNullOrEmpty(result) ? null : result;
        }

        /// <summary>
        /// Prefers the zone's available-levels restriction over the thermostat's. It defaults to
        /// "fahrenheit" and lowercases the result, so the constructor's "celsius" test ignores
        /// case.
        /// </summary>
        private static string ResolveTemperatureUnits(JObject thermostatResponse, JObject zoneResponse)
        {
            JObject restriction = FirstAvailableObject(zoneResponse?[SOLNOTECNexia.cApiRestrictions], SOLNOTECNexia.cName, SOLNOTECNexia.cApiAvailableZoneLevels)
                ?? FirstAvailableObject(thermostatResponse?[SOLNOTECNexia.cApiRestrictions], SOLNOTECNexia.cName, SOLNOTECNexia.cApiAvailableZoneLevels);
            string units = restriction?[SOLNOTECNexia.cApiSelected]?.ToString() ?? "fahrenheit";
            return units.ToLowerInvariant();
        }

        /// <summary>
        /// Returns the first object in the array whose key property matches the endpoint, ignoring
        /// case. A token that is not an array, or one with no match, gives null.
        /// </summary>
        private static JObject FirstAvailableObject(JToken restrictions, string key, string endpoint)
        {
            JArray items = restrictions as JArray;
            if (items == null)
            {
                return null;
            }
            return items.OfType<JObject>().FirstOrDefault(o => string.Equals(o[key]?.ToString(), endpoint, StringComparison.OrdinalIgnoreCase));
        }

        private JObject ZoneRestriction(string endpoint)
        {
            return FirstAvailableObject(zoneRootResponse?[SOLNOTECNexia.cApiRestrictions], SOLNOTECNexia.cName, endpoint);
        }

        private JObject ThermostatRestriction(string endpoint)
        {
            return FirstAvailableObject(thermostatRootResponse?[SOLNOTECNexia.cApiRestrictions], SOLNOTECNexia.cName, endpoint);
        }

        /// <summary>
        /// Settings are matched on the device-status key rather than the name key used for
        /// restrictions.
        /// </summary>
        private JObject ThermostatSetting(string endpoint)
        {
            return FirstAvailableObject(thermostatRootResponse?[SOLNOTECNexia.cApiSettings], SOLNOTECNexia.cApiDeviceStatus, endpoint);
        }

        /// <summary>
        /// Falls back to the thermostat settings only when the zone has no settings array, or an
        /// empty one, and then looks up the zone-mode endpoint under cEndpointSetting. When the
        /// zone does have settings but none matches, the result is null, and callers chain their
        /// own ?? fallbacks.
        /// </summary>
        private JObject DeviceStatusRestriction(string endpoint)
        {
            JArray deviceStatuses = zoneRootResponse?[SOLNOTECNexia.cApiSettings] as JArray;
            if (deviceStatuses == null || deviceStatuses.Count == 0)
            {
                return ThermostatSetting(endpoint == SOLNOTECNexia.cEndpointZoneMode ? SOLNOTECNexia.cEndpointSetting : endpoint);
            }
            return FirstAvailableObject(deviceStatuses, SOLNOTECNexia.cApiDeviceStatus, endpoint);
        }

        /// <summary>
        /// Sources are tried in order: zone device status, then the zone-mode feature restriction,
        /// then the thermostat mode setting. ConfigureModes, sendModeCommand and ApplyState all use
        /// this one order.
        /// </summary>
        private JObject ZoneModeRestriction()
        {
            return DeviceStatusRestriction(SOLNOTECNexia.cEndpointZoneMode)
                ?? ZoneRestriction(SOLNOTECNexia.cFeatureZoneMode)
                ?? ThermostatSetting(SOLNOTECNexia.cEndpointMode);
        }

        /// <summary>
        /// The zone device-status entries are checked before the zone restrictions, and the toggle
        /// endpoint before the zone-mode variant within each source.
        /// </summary>
        private JObject SchedulingStateRestriction()
        {
            return DeviceStatusRestriction(SOLNOTECNexia.cEndpointScheduleStateToggle)
                ?? DeviceStatusRestriction(SOLNOTECNexia.cEndpointScheduleStateZoneMode)
                ?? ZoneRestriction(SOLNOTECNexia.cEndpointScheduleStateZoneMode)
                ?? ZoneRestriction(SOLNOTECNexia.cEndpointScheduleStateToggle);
        }

        /// <summary>
        /// Prefers the cApiValue property and falls back to the on/off value property when it is
        /// absent. A null restriction gives null.
        /// </summary>
        private static JToken ValueToken(JObject restriction)
        {
            JToken value = restriction?[SOLNOTECNexia.cApiValue];
            if (value == null && restriction != null)
            {
                value = restriction[SOLNOTECNexia.cAPIOnOffValue];
            }
            return value;
        }

        /// <summary>
        /// Returns label/value pairs in server order. Options that only have a header or disabled
        /// property are skipped whatever that property's value, and so are options missing a label
        /// or value. A null restriction, or one with no options array, gives an empty list.
        /// </summary>
        private static List<KeyValuePair<string, string>> SelectableValues(JObject restriction)
        {
            var result = new List<KeyValuePair<string, string>>();
            JArray options = restriction?[SOLNOTECNexia.cApiOptions] as JArray;
            if (options == null)
            {
                return result;
            }

            foreach (JObject option in options.OfType<JObject>())
            {
                if (option[SOLNOTECNexia.cApiHeader] == null && option[SOLNOTECNexia.cApiDisabled] == null)
                {
                    string label = option[SOLNOTECNexia.cApiLabel]?.ToString() ?? string.Empty;
                    string value = option[SOLNOTECNexia.cAPIOnOffValue]?.ToString() ?? string.Empty;
                    if (label.Length > 0 && value.Length > 0)
                    {
                        result.Add(new KeyValuePair<string, string>(label, value));
                    }
                }
            }
            return result;
        }

        private static List<string> SelectableZoneValues(JObject restriction)
        {
            return SelectableValues(restriction).Select(pair => pair.Value).ToList();
        }

        /// <summary>
        /// Picks the request URL in this order: the restriction's self link, then the href of each
        /// named action in turn, then the first href of any action. It returns null when none
        /// exists, and callers then build a URL from a format. With an empty actions array it goes
        /// straight from the self link to any action.
        /// </summary>
        private static string ActionUrl(JObject restriction, string[] actions)
        {
            string url = restriction?[SOLNOTECNexia.cApiLinks]?[SOLNOTECNexia.cApiSelf]?[SOLNOTECNexia.cApiHref]?.ToString();
            if (!string.IsNullOrEmpty(url))
            {
                return url;
            }

            foreach (string action in actions)
            {
                string actionUrl = restriction?[SOLNOTECNexia.cApiActions]?[action]?[SOLNOTECNexia.cApiHref]?.ToString();
                if (!string.IsNullOrEmpty(actionUrl))
                {
                    return actionUrl;
                }
            }

            JObject availableActions = restriction?[SOLNOTECNexia.cApiActions] as JObject;
            if (availableActions == null)
            {
                return null;
            }
            return availableActions.Properties()
                .Select(p => (p.Value as JObject)?[SOLNOTECNexia.cApiHref]?.ToString())
                .FirstOrDefault(v => !string.IsNullOrEmpty(v));
        }

        /// <summary>
        /// Only the named actions are checked. Callers that pass an empty array always get
        /// cDefaultMethod.
        /// </summary>
        private static string ActionMethod(JObject restriction, string[] actions)
        {
            foreach (string action in actions)
            {
                string method = restriction?[SOLNOTECNexia.cApiActions]?[action]?[SOLNOTECNexia.cApiMethod]?.ToString();
                if (!string.IsNullOrEmpty(method))
                {
                    return method;
                }
            }
            return SOLNOTECNexia.cDefaultMethod;
        }

        private string ZoneUrl(string endpoint)
        {
            return string.Format(SOLNOTECNexia.cZoneUrlFormat, zoneRootResponse?[SOLNOTECNexia.cId], endpoint);
        }

        private string ThermostatUrl(string endpoint)
        {
            return SOLNOTECNexia.cThermostatUrlPrefix + thermostatId + SOLNOTECNexia.cUrlSeparator + endpoint;
        }

        /// <summary>
        /// Snaps a value to the nearest increment, away from zero at midpoints, then rounds to one
        /// decimal to remove floating-point residue. For example, with increment 0.5, 21.3 becomes
        /// 21.3/0.5 = 42.6, then 43, then 21.5. An increment of zero or less falls back to 0.5 in
        /// Celsius or 1 otherwise.
        /// </summary>
        internal double Round(double value)
        {
            double step = increment > 0 ? increment : isCentigrade ? 0.5 : 1;
            return Math.Round(Math.Round(value / step, MidpointRounding.AwayFromZero) * step, 1);
        }

        /// <summary>
        /// Names missing from modes are ignored. The emergency-heat setting and the zone mode are
        /// sent as separate actions, emergency heat first.
        /// </summary>
        public override void sendModeCommand(string mode)
        {
            onConsole?.Invoke("NexiaHVAC " + Name + ".sendModeCommand " + mode);
            if (!modes.TryGetValue(mode ?? string.Empty, out string zoneValue))
            {
                return;
            }

            bool auxRequested = mode == cAux;
            JObject emergencySetting = ThermostatSetting(SOLNOTECNexia.cSettingEmergencyHeat);
            // The setting is toggled only when it exists, the requested state differs from the
            // current one, and the target is not a dedicated emergency-heat zone mode, which
            // carries the aux state itself. The result of this action is not checked before the
            // zone-mode step.
            if (emergencySetting != null && auxRequested != emergencyHeat && !zoneValue.Equals(SOLNOTECNexia.cEndpointEmergencyHeat, StringComparison.OrdinalIgnoreCase))
            {
                controller.Action(this, SOLNOTECNexia.cCommandEmergencyHeat,
                    ActionUrl(emergencySetting, Array.Empty<string>()) ?? ThermostatUrl(SOLNOTECNexia.cSettingEmergencyHeat),
                    ActionMethod(emergencySetting, Array.Empty<string>()),
                    new Dictionary<string, object> { { SOLNOTECNexia.cAPIOnOffValue, auxRequested ? SOLNOTECNexia.cStateOn : SOLNOTECNexia.cStateOff } });
            }

            // If the zone already runs the target mode, no zone request is sent. Switching from
            // Heat to Aux while heating therefore sends only the emergency-heat toggle.
            if (zoneValue.Equals(zoneApi, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            JObject zoneMode = ZoneModeRestriction();
            controller.Action(this, SOLNOTECNexia.cEndpointMode,
                ActionUrl(zoneMode, new string[] { SOLNOTECNexia.cActionZoneMode }) ?? ZoneUrl(SOLNOTECNexia.cEndpointZoneMode),
                ActionMethod(zoneMode, new string[] { SOLNOTECNexia.cActionZoneMode }),
                new Dictionary<string, object> { { SOLNOTECNexia.cAPIOnOffValue, zoneValue } });
        }

        /// <summary>
        /// Sends the raw fan value mapped from the command name. Unknown names are ignored.
        /// </summary>
        public override void sendFanCommand(string command)
        {
            onConsole?.Invoke("NexiaHVAC " + Name + ".sendFanCommand " + command);
            if (!fanModes.TryGetValue(command ?? string.Empty, out string fanValue))
            {
                return;
            }

            JObject fanSetting = ThermostatSetting(SOLNOTECNexia.cEndpointFan) ?? ThermostatRestriction(SOLNOTECNexia.cApiPreferences);
            controller.Action(this, SOLNOTECNexia.cCommandFanMode,
                ActionUrl(fanSetting, new string[] { SOLNOTECNexia.cActionFanMode }) ?? ThermostatUrl(SOLNOTECNexia.cEndpointFan),
                ActionMethod(fanSetting, new string[] { SOLNOTECNexia.cActionFanMode }),
                new Dictionary<string, object> { { SOLNOTECNexia.cAPIOnOffValue, fanValue } });
        }

        /// <summary>
        /// Schedule and Hold go to the scheduling-state endpoint. Every other name is a numeric
        /// preset sent to the schedule-state endpoint.
        /// </summary>
        public override void sendSmartCommand(string command)
        {
            onConsole?.Invoke("NexiaHVAC " + Name + ".sendSmartCommand " + command);
            if (!smartModes.TryGetValue(command ?? string.Empty, out string smartValue))
            {
                return;
            }

            if (command == cSchedule || command == cHold)
            {
                JObject scheduling = SchedulingStateRestriction();
                // When the controller reports that the state change failed, the preset is left as
                // it is.
                if (!controller.Action(this, command,
                    ActionUrl(scheduling, new string[] { SOLNOTECNexia.cActionScheduleState }) ?? ZoneUrl(SOLNOTECNexia.cEndpointScheduleStateToggle),
                    ActionMethod(scheduling, new string[] { SOLNOTECNexia.cActionScheduleState }),
                    new Dictionary<string, object> { { SOLNOTECNexia.cAPIOnOffValue, smartValue } }))
                {
                    return;
                }

                // A preset still active after a successful Schedule or Hold change is cleared by
                // sending 0, which ApplyState reads back as no preset.
                if (preset > 0)
                {
                    JObject presetSetting = DeviceStatusRestriction(SOLNOTECNexia.cEndpointScheduleState);
                    controller.Action(this, SOLNOTECNexia.cCommandPreset,
                        ActionUrl(presetSetting, Array.Empty<string>()) ?? ZoneUrl(SOLNOTECNexia.cEndpointScheduleState),
                        ActionMethod(presetSetting, Array.Empty<string>()),
                        new Dictionary<string, object> { { SOLNOTECNexia.cAPIOnOffValue, 0 } });
                }
                return;
            }

            // Numeric preset values are sent as JSON numbers, so "2" goes out as 2. Any other
            // value is sent as text.
            object presetValue = int.TryParse(smartValue, out int numericPreset) ? (object)numericPreset : smartValue;
            JObject schedulePreset = DeviceStatusRestriction(SOLNOTECNexia.cEndpointScheduleState);
            controller.Action(this, SOLNOTECNexia.cCommandPreset,
                ActionUrl(schedulePreset, Array.Empty<string>()) ?? ZoneUrl(SOLNOTECNexia.cEndpointScheduleState),
                ActionMethod(schedulePreset, Array.Empty<string>()),
                new Dictionary<string, object> { { SOLNOTECNexia.cAPIOnOffValue, presetValue } });
        }

        /// <summary>
        /// The cool setpoint is resent at its last known value so the pair stays complete.
        /// </summary>
        public override void setHeatTemp(double temp)
        {
            onConsole?.Invoke(string.Format("NexiaHVAC {0}.setHeatTemp {1}", Name, temp));
            SendSetpoints(temp, coolApi, true);
        }

        public override void setCoolTemp(double temp)
        {
            onConsole?.Invoke(string.Format("NexiaHVAC {0}.setCoolTemp {1}", Name, temp));
            SendSetpoints(heatApi, temp, false);
        }

        /// <summary>
        /// Routes a single auto temperature by the current zone mode. In Cool it sets cool and in
        /// Auto it splits a pair; any other mode, including Off or unknown, sets heat. zoneApi is
        /// compared with the constants exactly.
        /// </summary>
        public override void setAutoTemp(double temp)
        {
            onConsole?.Invoke(string.Format("NexiaHVAC {0}.setAutoTemp {1} zone:{2}", Name, temp, zoneApi));
            if (zoneApi == SOLNOTECNexia.cEndpointCool)
            {
                setCoolTemp(temp);
            }
            else if (zoneApi == SOLNOTECNexia.cEndpointAuto)
            {
                // The half-gap is the larger of the current spread and the deadband, halved and
                // rounded up to a whole increment. For example, heat 70, cool 76, deadband 3 and
                // increment 1 give max(6,3)/2 = 3, so 72 becomes 69/75. A spread of 3 gives 1.5,
                // which rounds up to 2, so 72 becomes 70/74.
                double offset = Math.Ceiling(Math.Max(coolApi - heatApi, deadband) / 2 / increment) * increment;
                SendSetpoints(temp - offset, temp + offset, true);
            }
            else
            {
                setHeatTemp(temp);
            }
        }

        /// <summary>
        /// This device keeps no refresh logic of its own; a sync just asks the controller to poll.
        /// </summary>
        public override void sync()
        {
            onConsole?.Invoke("NexiaHVAC " + Name + ".sync");
            controller.Poll();
        }

        /// <summary>
        /// Reverse lookup from a raw API value to its command name, ignoring case. An unmatched
        /// value is returned unchanged, because a missing pair has a null Key, and null gives an
        /// empty string.
        /// </summary>
        private static string ModeName(Dictionary<string, string> modeMap, string value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            return modeMap.FirstOrDefault(pair => string.Equals(pair.Value, value, StringComparison.OrdinalIgnoreCase)).Key ?? value;
        }

        /// <summary>
        /// Only exact matches of the four basic zone values are translated. Any other value, such
        /// as an emergency-heat value, passes through as it is.
        /// </summary>
        internal static string ModeName(string zoneValue)
        {
            if (zoneValue == SOLNOTECNexia.cEndpointOff)
            {
                return SOLNOTECInterfaceHelper.cModeOff;
            }
            if (zoneValue == SOLNOTECNexia.cEndpointHeat)
            {
                return SOLNOTECInterfaceHelper.cModeHeat;
            }
            if (zoneValue == SOLNOTECNexia.cEndpointCool)
            {
                return SOLNOTECInterfaceHelper.cModeCool;
            }
            if (zoneValue == SOLNOTECNexia.cEndpointAuto)
            {
                return SOLNOTECInterfaceHelper.cModeAuto;
            }
            return zoneValue ?? string.Empty;
        }

        /// <summary>Applies a normalized Nexia response in memory; no Nexia command is sent.</summary>
        /// <returns><c>true</c> when parsing produced a visible thermostat state change.</returns>
        internal bool ApplyState(JObject thermostatRootResponse, JObject zoneRootResponse)
        {
            // Null arguments keep the previous response, so a partial update that carries only a
            // zone response still works.
            onConsole?.Invoke("NexiaHVAC " + Name + ".ApplyState");

            if (thermostatRootResponse != null)
            {
                this.thermostatRootResponse = thermostatRootResponse;
            }
            if (zoneRootResponse != null)
            {
                this.zoneRootResponse = zoneRootResponse;
            }

            // The snapshot is taken after the responses are swapped but before any field changes,
            // so the final comparison sees exactly what this parse altered.
            string beforeState = ToString();
            string responseName = ResolveName(this.thermostatRootResponse, this.zoneRootResponse);
            if (responseName.Length > 0)
            {
                Name = responseName;
            }

            JToken available = this.thermostatRootResponse?[SOLNOTECNexia.cApiIsInUse];
            status = this.thermostatRootResponse?[SOLNOTECNexia.cApiStatus]?.ToString()
                ?? this.thermostatRootResponse?[SOLNOTECNexia.cApiConnectionStatus]?.ToString()
                ?? ThermostatRestriction(SOLNOTECNexia.cApiAvailableZoneLevels)?[SOLNOTECNexia.cApiIsConnected]?.ToString()
                ?? string.Empty;
            // The thermostat is available unless isInUse is an explicit JSON false or the status
            // is the maintenance status. A missing or non-boolean isInUse counts as available.
            isAvailable = (available == null || available.Type != JTokenType.Boolean || available.Value<bool>())
                && !status.Equals(SOLNOTECNexia.cStatusMaintenance, StringComparison.OrdinalIgnoreCase);

            string version = FirstAvailableText(this.thermostatRootResponse, "firmware") ?? FirstAvailableText(this.thermostatRootResponse, "module_firmware");
            if (!string.IsNullOrEmpty(version))
            {
                FirmwareVersion = version;
            }

            // A missing temperature clears hasCurrentTemp but leaves currentTemp at its last
            // value. Humidity and firmware likewise keep their old values when absent.
            double? temp = ToDouble(this.zoneRootResponse?[SOLNOTECNexia.cApiTemperature]);
            hasCurrentTemp = temp.HasValue;
            if (temp.HasValue)
            {
                currentTemp = temp.Value;
            }

            double? indoorHumidity = ToDouble(this.thermostatRootResponse?["indoor_humidity"]);
            if (indoorHumidity.HasValue)
            {
                humidity = indoorHumidity.Value;
            }

            // An empty mode value keeps the previous zoneApi. Values are stored in upper case, and
            // the later comparisons with the endpoint constants rely on that.
            string zoneValue = ValueToken(ZoneModeRestriction())?.ToString() ?? string.Empty;
            if (zoneValue.Length > 0)
            {
                zoneApi = zoneValue.ToUpperInvariant();
            }

            JToken emergency = ValueToken(ThermostatSetting(SOLNOTECNexia.cSettingEmergencyHeat));
            emergencyHeat = emergency != null && emergency.ToString().Equals(SOLNOTECNexia.cStateOn, StringComparison.OrdinalIgnoreCase);

            acMode = zoneApi.ToLowerInvariant();
            isOn = zoneApi.Length > 0 && zoneApi != SOLNOTECNexia.cEndpointOff;
            // && binds tighter than ||, so Aux is shown either for the dedicated emergency-heat
            // zone mode, or for Heat with emergency heat on when an Aux mode was configured.
            currentMode = zoneApi == SOLNOTECNexia.cEndpointEmergencyHeat || zoneApi == SOLNOTECNexia.cEndpointHeat && emergencyHeat && modes.ContainsKey(cAux)
                ? cAux
                : ModeName(zoneApi);

            JToken activeZone = this.zoneRootResponse?[SOLNOTECNexia.cSensorZoneStatus];
            // The sensor zone-status block is preferred over the zone's own setpoint fields. When
            // both are missing, the range limits are used, which keeps heat low and cool high.
            heatApi = ToDouble(activeZone?[SOLNOTECNexia.cAPIHeatSetpoint]) ?? ToDouble(this.zoneRootResponse?[SOLNOTECNexia.cAPIHeatingSetpoint]) ?? heat.min;
            coolApi = ToDouble(activeZone?[SOLNOTECNexia.cAPICoolSetpoint]) ?? ToDouble(this.zoneRootResponse?[SOLNOTECNexia.cAPICoolingSetpoint]) ?? cool.max;
            heat.value = heatApi;
            cool.value = coolApi;
            if (zoneApi == SOLNOTECNexia.cEndpointCool)
            {
                auto.value = coolApi;
            }
            else if (zoneApi == SOLNOTECNexia.cEndpointAuto)
            {
                // In Auto the single displayed value is the rounded midpoint. For example, heat 69
                // and cool 75 show 72, and 70 with 75 at increment 1 gives 72.5, which rounds to
                // 73.
                auto.value = Round((heatApi + coolApi) / 2);
            }
            else
            {
                auto.value = heatApi;
            }

            // An absent fan value keeps the previous fanApi, unlike runMode below, which clears to
            // empty.
            fanApi = ValueToken(ThermostatSetting(SOLNOTECNexia.cEndpointFan) ?? ThermostatRestriction(SOLNOTECNexia.cApiPreferences))?.ToString() ?? fanApi;
            currentFanMode = ModeName(fanModes, fanApi);

            runMode = ValueToken(SchedulingStateRestriction())?.ToString() ?? string.Empty;
            // A missing or non-numeric preset counts as 0, meaning no preset.
            preset = int.TryParse(ValueToken(DeviceStatusRestriction(SOLNOTECNexia.cEndpointScheduleState))?.ToString() ?? "0", out int parsedPreset) ? parsedPreset : 0;
            currentSmart = preset > 0 ? ModeName(smartModes, preset.ToString()) : string.Empty;
            // A preset with no label comes back from the lookup as its raw number and is treated
            // like no preset. The state then falls back to Schedule when runMode is a schedule
            // state, otherwise to Hold if that command exists, and otherwise to empty.
            if (currentSmart.Length == 0 || currentSmart == preset.ToString())
            {
                currentSmart = scheduleStates.Contains(runMode)
                    ? cSchedule
                    : smartModes.ContainsKey(cHold)
                        ? cHold
                        : string.Empty;
            }

            return beforeState != ToString();
        }
    }
}
