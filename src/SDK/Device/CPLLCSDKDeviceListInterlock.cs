/*
 * Makes a button-list device build an interlock list, then exposes that list's current value and
 * passes mode changes on to it.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Device
{
	public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
	{
		/// <summary>
		/// Gives an empty string when the base list is null or is not an interlock list.
		/// </summary>
		public string Current => (base._list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

		public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
		{
		}

		/// <summary>
		/// The base class calls this factory, so its list is created as an interlock list.
		/// </summary>
		protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
		{
			onConsole?.Invoke($"Init List : {info().Name}.{item}  {number}");
			return new CPLLCSDKExtensionUIListInterlock(owner(), device().coverType, 100, item, number);
		}

		/// <summary>
		/// If the list is not an interlock list, only the console message is emitted.
		/// </summary>
		public void setMode(string mode)
		{
			onConsole?.Invoke("Set List Mode : " + info().Name + " to " + mode);
			(base._list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
		}
	}
}
