/*
 * A button at the host. Its attributes are the tile the pairing's settings describe and its
 * properties the tile's choices at their defaults. The choices the tile has (click, tile only) are
 * actions: each shows the new choice and hands it back to the pairing's apply. Its one event is
 * raised by triggerEvent, and Dispose drops it.
 */
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButton : CPLLCSDKDevice
    {
        private const string triggered = "triggered";

        private ApplyConfigurationItemsHandler apply;

        public CPLLCSDKDeviceButton(CPLLCSDKPlatformExtension owner, SOLNOTECButtonDevice button) : base(owner, button)
        {
        }

        public void establishAttributes(ApplyConfigurationItemsHandler apply)
        {
            this.apply = apply;

            setLive("ui", owner.Settings.ui);
            setLive("coverType", owner.Settings.coverType);
            setLive("textClose", owner.Settings.textClose);
        }

        public void establishProperties()
        {
            setLive("click", owner.Settings.defClick);
            setLive("feedback", owner.Settings.defFeedback);
            setLive("home", owner.Settings.defHome);
            setLive("room", owner.Settings.defRoom);
            setLive("tileOnly", owner.Settings.defTileOnly);
            setLive("auto", owner.Settings.defAuto);
        }

        public override void establishActions()
        {
            if (!owner.Settings.hasActions) return;

            if (owner.Settings.hasClick) choice("click");
            if (owner.Settings.hasTileOnly) choice("tileOnly");
        }

        public override void establishEvents()
        {
            if (owner.Settings.hasEvents) addEvent(triggered);
        }

        protected override void publish()
        {
        }

        public bool triggerEvent()
        {
            return raise(triggered);
        }

        public void Dispose()
        {
            owner.Events.TryRemove(triggered, out _);
        }

        /// <summary>
        /// The choice is no item of the form, so it is handed back with no step.
        /// </summary>
        private void choice(string key)
        {
            action(key, v =>
            {
                setLive(key, v?.AsBool ?? false);
                apply?.Invoke(DataDrivenConfigurationController.ApplyConfigurationAction.UpdateItem, null, new Dictionary<string, DriverEntityValue?> { [key] = v });
            });
        }
    }
}
