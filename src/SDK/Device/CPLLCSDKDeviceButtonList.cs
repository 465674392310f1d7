/*
 * Shows a list-buttons device's buttons at the host on its owner, through the list newList makes;
 * a button the list presses is pressed on the device. It logs through the device's console.
 */
using System;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;

        public readonly ICPLLCOwner Owner;
        public readonly SOLNOTECListButtonsDevice Device;
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        /// <summary>
        /// item names the list at the host, and it shows at most number of the device's buttons.
        /// </summary>
        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            Owner = owner;
            Device = device;
            onConsole = device.onConsole;

            _list = newList(item, number);
            _list.onPress = device.press;
            _list.fill(device.buttons);
        }

        public CPLLCSDKSettings Extension => Owner.Extension;

        /// <summary>
        /// A button on shows at level 100.
        /// </summary>
        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(Owner, Extension.coverType, 100, item, number);
        }
    }
}
