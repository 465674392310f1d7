/*
 * Pairs one light with its SDK wrapper (see CPLLCSDKPairedDevice). onApplied, when given, is
 * called after each error-free apply.
 */
using System;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedLight : CPLLCSDKPairedDevice
    {
        public Action<CPLLCSDKPairedLight> onApplied;

        public CPLLCSDKPairedLight(CPLLCSDKPlatform owner, SOLNOTECLightDevice device, bool testing = false, Action<CPLLCSDKPairedLight> applied = null) : base(owner, device, testing)
        {
            onApplied = applied;
            UxCategory = DeviceUxCategory.Light;

            sdkDevice = new CPLLCSDKDeviceLight(Base, device);
        }

        protected override void applied()
        {
            onApplied?.Invoke(this);
        }
    }
}
