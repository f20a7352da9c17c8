/*
 * Holds an owner and a list-button device and, on construction, builds the extension UI button
 * list for them through newList.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
	// A device's list of buttons on the SDK extension user interface
	public class CPLLCSDKDeviceButtonList
	{
		private readonly ICPLLCOwner _owner;
		private readonly SOLNOTECListButtonsDevice _device;
		protected CPLLCSDKExtensionUIButtonList _list;

		public Action<string> onConsole;

		public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
		{
			_owner = owner;
			_device = device;
			// Runs after both fields are set, so newList can use owner() and device(). An override
			// runs before a subclass's own constructor body.
			_list = newList(item, number);
		}

		public ICPLLCOwner owner()
		{
			return _owner;
		}

		public SOLNOTECListButtonsDevice device()
		{
			return _device;
		}

		public SOLNOTECListButtonsDevice info()
		{
			return _device;
		}

		protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
		{
			return new CPLLCSDKExtensionUIButtonList(owner(), device().coverType, 100, item, number);
		}
	}
}
