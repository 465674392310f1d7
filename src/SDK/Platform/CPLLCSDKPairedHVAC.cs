/*
 * Pairs one air conditioner with its SDK wrapper (see CPLLCSDKPairedDevice).
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedHVAC : CPLLCSDKPairedDevice
    {
        public CPLLCSDKPairedHVAC(CPLLCSDKPlatform owner, SOLNOTECHVACDevice device, bool testing = false) : base(owner, device, testing)
        {
            UxCategory = DeviceUxCategory.Hvac;

            sdkDevice = new CPLLCSDKDeviceHVAC(Base, device);
        }
    }
}
