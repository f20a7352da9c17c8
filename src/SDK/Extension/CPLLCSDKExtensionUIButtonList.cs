using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
	// The list of number buttons for item on the SDK extension user interface
	public class CPLLCSDKExtensionUIButtonList
	{
		protected readonly ICPLLCOwner owner;
		protected readonly string coverType;
		protected readonly int baseId;
		protected readonly string item;
		protected readonly int number;

		public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int baseId, string item, int number)
		{
			this.owner = owner;
			this.coverType = coverType;
			this.baseId = baseId;
			this.item = item;
			this.number = number;
		}
	}
}
