/*
 * Starts the accessory macro background work by subscribing to profile and device-change
 * notifications. For each supported accessory already attached, it then hooks that accessory's
 * input handlers and pushes its macros. Later connects and disconnects are routed through the PID
 * table to the matching helper.
 */
using IXVEVO.Omen.Core.Background.Basic;
using IXVEVO.Omen.Core.Common;
using IXVEVO.Omen.Core.Common.Extensions;
using IXVEVO.Omen.Core.Common.Utilities;
using IXVEVO.Omen.Core.Model.Device.Models;
using IXVEVO.Omen.Core.Model.Device.Models.AccessoryEnums;
using IXVEVO.Omen.Features.Services.Profiles.Common.ProfileService;
using System.Threading.Tasks;

namespace IXVEVO.Omen.Background.AccessoryMacroBg
{
    public class Entry : BaseEntry
    {
        public override bool Initial()
        {
            ProfileManager.Instance.SubscribeProfileChanged(OnProfileChanged);
			OmenHwndSourceHook.Instance.RegisterDeviceChangeEvent(DeviceChanged);

            if (DeviceModel.Instance.IsAccessoryAttached(AccessoryType.HP_435_Wireless_Keyboard_Woodstock))
            {
                WoodstockHelper.ResetWoodstockEvents(true);
                WoodstockHelper.ResetWoodstockMacros(true);
            }

            if (DeviceModel.Instance.IsAccessoryAttached(AccessoryType.HPMouse_Daisy))
            {
                DaisyHelper.ResetDaisyEvents(true);
                DaisyHelper.ResetDaisyMacros(true);
            }
            return base.Initial();
        }

        /// <summary>
        /// Events for PIDs absent from the table are ignored. A connect registers hooks and pushes
        /// macros; a disconnect unregisters hooks, and the macro reset returns at once because it
        /// acts only on true.
        /// </summary>
        private void DeviceChanged(DeviceChangeEventObject obj)
        {
            if (!DeviceModel.PidTable.ContainsKey(obj.Pid)) return;
            switch (DeviceModel.PidTable[obj.Pid])
            {
                case AccessoryType.HP_435_Wireless_Keyboard_Woodstock:
                    WoodstockHelper.ResetWoodstockEvents(obj.IsConnected);
                    WoodstockHelper.ResetWoodstockMacros(obj.IsConnected);
                    break;
                case AccessoryType.HPMouse_Daisy:
                    DaisyHelper.ResetDaisyEvents(obj.IsConnected);
                    DaisyHelper.ResetDaisyMacros(obj.IsConnected);
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Only the keyboard's macros are rewritten on a profile change; the reset runs on a pool
        /// thread so the notification returns without waiting for the device writes.
        /// </summary>
        private void OnProfileChanged()
        {
            if (!WoodstockHelper.IsWoodstockAttached)
            {
                return;
            }
            this.LogInfo("[AccessoryMacroBg] OnProfileChanged", nameof(OnProfileChanged));
            Task.Run(() =>
            {
                WoodstockHelper.ResetWoodstockMacros(true);
            });
        }
    }
}
