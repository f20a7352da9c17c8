/*
 * Holds the key, setting, mode and URL strings that the driver uses to read the cloud's thermostat
 * records and to address their settings. It also holds Flatten, which turns a device list that may
 * nest arrays into one flat run of device objects. Record keys are read from each thermostat or
 * zone. A setting name is both the type of a settings entry and the last segment of its command
 * URL. The upper-case values are what the zone_mode setting holds.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    // Key names, setting names, mode values and URL pieces of the cloud's records
    public partial class SOLNOTECNexia
    {
        // Record keys
        public const string cId = "id";
        public const string cName = "name";
        public const string cNameThermostat = "Thermostat";
        /// <summary>
        /// Same key as cName; both read the same field of a record.
        /// </summary>
        public const string cApiName = "name";
        public const string cApiRestrictions = "restrictions";
        public const string cApiSettings = "settings";
        /// <summary>
        /// A settings entry names itself under this key, for example fan_mode, and that name is
        /// matched against the setting names further down.
        /// </summary>
        public const string cApiDeviceStatus = "type";
        public const string cApiContactClosure = "contact_closure";
        public const string cApiAvailable = "available";
        public const string cApiAvailableZoneLevels = "zone_levels";
        public const string cApiPreferences = "preferences";
        public const string cApiSelected = "selected";
        /// <summary>
        /// A setting keeps its present choice under current_value, while each of its options
        /// carries its own value under cAPIOnOffValue.
        /// </summary>
        public const string cApiValue = "current_value";
        public const string cAPIOnOffValue = "value";
        public const string cApiOptions = "options";
        public const string cApiLabel = "label";
        /// <summary>
        /// Options marked header or disabled are not offered as choices, as NexiaCommandTests
        /// expects.
        /// </summary>
        public const string cApiHeader = "header";
        public const string cApiDisabled = "disabled";
        public const string cApiIsInUse = "in_use";
        public const string cApiStatus = "status";
        public const string cApiConnectionStatus = "connection_status";
        public const string cApiIsConnected = "is_connected";
        public const string cApiTemperature = "temperature";
        public const string cSensorZoneStatus = "zone_status";
        /// <summary>
        /// heat_setpoint and cool_setpoint are read from a zone's zone_status record, as the tests'
        /// Setpoints helper does.
        /// </summary>
        public const string cAPIHeatSetpoint = "heat_setpoint";
        public const string cAPICoolSetpoint = "cool_setpoint";
        public const string cAPIHeatingSetpoint = "heating_setpoint";
        public const string cAPICoolingSetpoint = "cooling_setpoint";
        public const string cAPIIncrement = "increment";
        public const string cAPIDeadBand = "deadband";
        public const string cAPIHeatMin = "heat_min";
        public const string cAPIHeatMax = "heat_max";
        public const string cAPICoolMin = "cool_min";
        public const string cAPICoolMax = "cool_max";

        // Links and actions
        public const string cApiLinks = "_links";
        public const string cApiSelf = "self";
        public const string cApiHref = "href";
        public const string cApiActions = "actions";
        public const string cApiMethod = "method";
        public const string cDefaultMethod = "POST";
        /// <summary>
        /// Each action name is update_ plus a setting name, so update_run_mode belongs to the
        /// run_mode setting.
        /// </summary>
        public const string cActionZoneMode = "update_zone_mode";
        public const string cActionFanMode = "update_fan_mode";
        public const string cActionScheduleState = "update_run_mode";
        public const string cActionSetpoints = "update_setpoints";

        // Command labels
        public const string cCommandEmergencyHeat = "Emergency Heat";
        public const string cCommandFanMode = "Fan Mode";
        public const string cCommandPreset = "Preset";

        // Zone mode values, upper case
        public const string cEndpointOff = "OFF";
        /// <summary>
        /// Zone modes are sent in upper case, so the label Cool becomes COOL. EMERGENCY_HEAT is the
        /// value behind the aux heat label.
        /// </summary>
        public const string cEndpointHeat = "HEAT";
        public const string cEndpointCool = "COOL";
        public const string cEndpointAuto = "AUTO";
        public const string cEndpointEmergencyHeat = "EMERGENCY_HEAT";

        // Setting names, also the last piece of their URLs
        public const string cEndpointZoneMode = "zone_mode";
        /// <summary>
        /// Same string as cEndpointZoneMode.
        /// </summary>
        public const string cFeatureZoneMode = "zone_mode";
        public const string cEndpointMode = "mode";
        public const string cEndpointSetting = "thermostat_mode";
        public const string cEndpointFan = "fan_mode";
        public const string cSettingEmergencyHeat = "emergency_heat";
        /// <summary>
        /// A smart choice writes two settings. run_mode takes a state below, such as run_schedule
        /// or permanent_hold, and preset_selected takes a preset number, 0 for the preset labelled
        /// cPresetOff.
        /// </summary>
        public const string cEndpointScheduleStateToggle = "run_mode";
        public const string cEndpointScheduleStateZoneMode = "scheduling";
        public const string cEndpointScheduleState = "preset_selected";
        public const string cEndpointSetpoints = "setpoints";

        // Setting values
        public const string cPresetOff = "None";
        public const string cStateOn = "on";
        public const string cStateOff = "off";
        public const string cStateHold = "hold";
        public const string cStatePermanentHold = "permanent_hold";
        public const string cStateSchedule = "schedule";
        public const string cStateRunSchedule = "run_schedule";
        public const string cStatusMaintenance = "maintenance";

        // URLs of a zone's and a thermostat's settings
        public const string cZoneUrlFormat = "/mobile/zones/{0}/{1}";
        /// <summary>
        /// cZoneUrlFormat is filled by string.Format with a zone id and a setting name, so id 3 and
        /// setpoints give /mobile/zones/3/setpoints. A thermostat URL is this prefix, the id,
        /// cUrlSeparator and the setting name, for example /mobile/thermostats/2001/fan_mode.
        /// </summary>
        public const string cThermostatUrlPrefix = "/mobile/thermostats/";
        public const string cUrlSeparator = "/";

        // Each device record in a location's device list, walking nested arrays
        internal static IEnumerable<JObject> Flatten(JArray devices)
        {
            // Depth-first and lazy, so nothing is read until the result is enumerated. An inner
            // array's devices come out in place: [{id 1},[{id 2},[{id 3}]],5] yields 1, 2, 3.
            // Items that are neither array nor object, like the 5, are skipped.
            foreach (JToken item in devices)
            {
                if (item is JArray nested)
                {
                    foreach (JObject inner in Flatten(nested))
                    {
                        yield return inner;
                    }
                }
                else if (item is JObject device)
                {
                    yield return device;
                }
            }
        }
    }
}
