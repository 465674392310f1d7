/*
 * Logs each step to the console, builds an interlock list, and exposes that list's current entry
 * and mode changes.
 */
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }

        /// <summary>
        /// Returning an interlock list here is what lets the casts in Current and setMode below
        /// reach it.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceListInterlock.create :: creating new extension {0}/{1} item #{2}", Device.Name, item, number));

            return new CPLLCSDKExtensionUIListInterlock(Owner, Extension.coverType, 100, item, number);
        }

        /// <summary>
        /// Empty string, never null, when the list is missing or is another list type.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

        public void setMode(string mode)
        {
            onConsole?.Invoke(@"CPLLCSDKDeviceListInterlock :: " + Device.Name + @" setMode :: mode :: " + mode);

            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
