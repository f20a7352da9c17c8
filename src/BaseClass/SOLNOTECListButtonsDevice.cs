namespace SOLNOTEC.BaseClass
{
    // The device that a button list belongs to
    public class SOLNOTECListButtonsDevice
    {
        public string Name { get; set; } = string.Empty;
        public string coverType { get; set; } = string.Empty;
    }
}
