/*
 * Pairs one fan with its SDK wrapper (see CPLLCSDKPairedDevice). The platform's native fans item
 * picks how the host shows it: as a native fan, or through the open/close control.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedFan : CPLLCSDKPairedDevice
    {
        public CPLLCSDKPairedFan(CPLLCSDKPlatform owner, SOLNOTECFanDevice device, bool testing = false) : base(owner, device, testing)
        {
            bool native = owner.configHelper().getBool(DriverProperties.nativeFans);
            UxCategory = native ? DeviceUxCategory.Fan : DeviceUxCategory.Cover;

            sdkDevice = new CPLLCSDKDeviceFan(Base, device, native);
        }
    }
}
