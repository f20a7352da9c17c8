namespace SOLNOTEC.BaseClass
{
    // Labels a user sees on the control system's interface
    public static class SOLNOTECInterfaceHelper
    {
        public const string cModeOff = "Off";
        public const string cModeHeat = "Heat";
        public const string cModeCool = "Cool";
        public const string cModeAuto = "Auto";
    }
}
