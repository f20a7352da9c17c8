/*
 * Describes a thermostat to the control system through plain settable state: identity strings,
 * capability flags, the latest temperature and humidity, the current mode names, three
 * label-to-value choice tables and three setpoint records. A driver subclass fills this state from
 * its source. It also implements the abstract command methods, which send those labels and values
 * back out to the device.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    // A setpoint's range, step and current value
    public class CPLLCHVACSetpoint
    {
        /// <summary>
        /// Nothing here checks value against min, max or step. All four start at 0 until a driver
        /// fills them.
        /// </summary>
        public double min;
        public double max;
        public double step;
        public double value;
    }

    // A thermostat as the control system's interface sees it
    public abstract class CPLLCHVACDevice
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public string ID { get; set; }
        public string Name { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string SerialNumber { get; set; }
        public string FirmwareVersion { get; set; }

        public bool isAvailable { get; set; }
        public bool isCentigrade { get; set; }
        public bool hasThermostat { get; set; }
        public bool hasSync { get; set; }
        public bool useSingleSetPoint { get; set; }
        public bool hasHumidity { get; set; }
        public bool hasCurrentTemp { get; set; }
        public bool isOn { get; set; }

        public double currentTemp { get; set; }
        public double humidity { get; set; }

        /// <summary>
        /// The four mode strings start empty rather than null, so they can be compared or shown
        /// before the first reading arrives.
        /// </summary>
        public string acMode { get; set; } = string.Empty;
        public string currentMode { get; set; } = string.Empty;
        public string currentFanMode { get; set; } = string.Empty;
        public string currentSmart { get; set; } = string.Empty;

        // Label a user picks -> value sent to the cloud
        public Dictionary<string, string> modes { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> fanModes { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> smartModes { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Get-only: each setpoint object lives as long as the device, so code changes its fields
        /// in place and may keep a reference to it.
        /// </summary>
        public CPLLCHVACSetpoint heat { get; } = new CPLLCHVACSetpoint();
        public CPLLCHVACSetpoint cool { get; } = new CPLLCHVACSetpoint();
        public CPLLCHVACSetpoint auto { get; } = new CPLLCHVACSetpoint();

        /// <summary>
        /// Each command takes a key of the matching choice table or a setpoint value. How it is
        /// sent, and what an unknown key does, is left to the subclass.
        /// </summary>
        public abstract void sendModeCommand(string mode);
        public abstract void sendFanCommand(string command);
        public abstract void sendSmartCommand(string command);
        public abstract void setHeatTemp(double temp);
        public abstract void setCoolTemp(double temp);
        public abstract void setAutoTemp(double temp);
        public abstract void sync();

        /// <summary>
        /// Returns Name, which is null until it is set.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
