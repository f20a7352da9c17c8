// A control system program's part: links a thermostat cloud account, prints each thermostat,
// sends a mode and shows the current mode on an interlocked button list.
// Arguments: URL BRAND USERNAME PASSWORD [MODE]
using System;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device;

namespace NexiaExample
{
    public class Program
    {
        private class Owner : ICPLLCOwner
        {
        }

        public static int Main(string[] args)
        {
            string brand = args[1];
            // Points the brand's service root at the given URL; an unknown brand opens a Nexia session
            SOLNOTECNexia.Brands[SOLNOTECNexia.Brands.ContainsKey(brand) ? brand : SOLNOTECNexia.cNexia][1] = args[0];
            SOLNOTECNexia nexia = new SOLNOTECNexia();
            nexia.onError = message => Console.WriteLine("Error: " + message);
            if (!nexia.Link(brand, args[2], args[3]))
            {
                Console.WriteLine("Link failed");
                return 1;
            }
            foreach (NexiaHVAC thermostat in nexia.Devices.Values)
            {
                Print(thermostat);
            }

            NexiaHVAC first = nexia.Devices.Values.First();
            if (args.Length > 4)
            {
                Console.WriteLine("Sending mode " + args[4] + " to " + first.Name);
                first.sendModeCommand(args[4]);
                Print(first);
            }

            CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(new Owner(),
                new SOLNOTECListButtonsDevice { Name = first.Name, coverType = "thermostat" }, "Mode", first.modes.Count);
            list.setMode(first.currentMode);
            Console.WriteLine("Mode list of " + first.Name + ": " + list.Current);
            nexia.Dispose();
            return 0;
        }

        private static void Print(NexiaHVAC thermostat)
        {
            Console.WriteLine(string.Format("{0} [{1}]: mode {2}, room {3}, heat {4}, cool {5}, fan {6}, {7}; modes {8}",
                thermostat.Name, thermostat.ID, thermostat.currentMode, thermostat.currentTemp, thermostat.heat.value,
                thermostat.cool.value, thermostat.currentFanMode, thermostat.currentSmart, string.Join("/", thermostat.modes.Keys)));
        }
    }
}
