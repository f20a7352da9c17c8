using System.Collections.Generic;

namespace SOLNOTEC.Devices
{
    public partial class NexiaHVAC
    {
        // Sends both setpoints on the increment grid in one command. When they sit closer than the
        // deadband, the setpoint that did not lead moves.
        private void SendSetpoints(double heatTemp, double coolTemp, bool heatLeads)
        {
            double heatValue = Round(heatTemp);
            double coolValue = Round(coolTemp);
            if (coolValue - heatValue < deadband)
            {
                if (heatLeads)
                {
                    coolValue = Round(heatValue + deadband);
                }
                else
                {
                    heatValue = Round(coolValue - deadband);
                }
            }
            controller.Action(this, SOLNOTECNexia.cEndpointSetpoints,
                ActionUrl(zoneRootResponse, new string[] { SOLNOTECNexia.cActionSetpoints }) ?? ZoneUrl(SOLNOTECNexia.cEndpointSetpoints),
                ActionMethod(zoneRootResponse, new string[] { SOLNOTECNexia.cActionSetpoints }),
                new Dictionary<string, object> { { SOLNOTECNexia.cAPIHeatSetpoint, heatValue }, { SOLNOTECNexia.cAPICoolSetpoint, coolValue } });
        }
    }
}
