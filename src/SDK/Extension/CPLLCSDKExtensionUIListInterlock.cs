using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
	// A button list with one current choice at a time
	public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
	{
		public string Current { get; private set; } = string.Empty;

		public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int baseId, string item, int number)
			: base(owner, coverType, baseId, item, number)
		{
		}

		public void setMode(string mode)
		{
			Current = mode;
		}
	}
}
