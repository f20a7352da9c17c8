namespace SOLNOTEC.BaseClass
{
    // The program that owns a device's user interface lists; the caller hands it in
    public interface ICPLLCOwner
    {
    }
}
