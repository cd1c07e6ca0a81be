// Stand-in for HP Bridge's MCU SDK and the keyboard-lighting module's HSA client, which can't be had here:
// they open the attached device with that pid and vid and read or set its memory (AccessoryDevice).
using IXVEVO.Omen.Core.Model.Device.Models;
using IXVEVO.Omen.Core.Model.Device.Models.AccessoryEnums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IXVEVO.Omen.AccessoryKeyboardLightingModule.Models
{
    public class McuKBLightingHSAClient
    {
        public Task<byte> GetKeyCodeEventNumber(int pid, int vid, string compareString) =>
            Task.FromResult(Keyboard(pid, vid)?.F24KeyCode ?? 0);

        public Task<bool> ClearF24ResultAsync(int pid, int vid, string compareString)
        {
            var keyboard = Keyboard(pid, vid);
            if (keyboard != null) keyboard.F24KeyCode = 0;
            return Task.FromResult(keyboard != null);
        }

        private static AccessoryDevice Keyboard(int pid, int vid) =>
            Hp.Bridge.Client.SDKs.McuSDK.McuHandles.Find(AccessoryType.HP_435_Wireless_Keyboard_Woodstock, pid, vid);
    }
}

namespace Hp.Bridge.Client.SDKs.McuSDK
{
    public static class McuMouseHelper
    {
        public static Task<int> OpenDevice(int pid, int vid, string interfaceString) => McuHandles.Open(AccessoryType.HPMouse_Daisy, pid, vid);
        public static Task<bool> SetSWEnable(int handle) => McuHandles.Use(handle, d => { });
        public static Task<bool> SetMacroEnableFlag(int handle, bool isEnable) => McuHandles.Use(handle, d => d.MacroEnableFlag = isEnable);
        public static Task<bool> CloseDevice(int handle) => McuHandles.Close(handle);
    }

    internal static class McuHandles
    {
        private static readonly Dictionary<int, AccessoryDevice> open = new Dictionary<int, AccessoryDevice>();
        private static int last;

        public static Task<int> Open(AccessoryType type, int pid, int vid)
        {
            var device = Find(type, pid, vid);
            if (device == null) return Task.FromResult(-1);
            lock (open)
            {
                open[++last] = device;
                return Task.FromResult(last);
            }
        }

        public static AccessoryDevice Find(AccessoryType type, int pid, int vid) =>
            DeviceModel.GetAttachedByType(type).Keys.FirstOrDefault(d => d.Is(pid, vid));

        public static Task<bool> Use(int handle, Action<AccessoryDevice> command)
        {
            AccessoryDevice device;
            lock (open) if (!open.TryGetValue(handle, out device)) return Task.FromResult(false);
            command(device);
            return Task.FromResult(true);
        }

        public static Task<bool> Close(int handle)
        {
            lock (open) return Task.FromResult(open.Remove(handle));
        }
    }
}

namespace Hp.Bridge.Client.SDKs.McuSDK2
{
    public static class McuKeyboardHelper
    {
        public static Task<int> OpenDevice(int pid, int vid, string compareString) =>
            McuSDK.McuHandles.Open(AccessoryType.HP_435_Wireless_Keyboard_Woodstock, pid, vid);
        public static Task<bool> ClearF24ResultAsync(int handle) => McuSDK.McuHandles.Use(handle, d => d.F24KeyCode = 0);
        public static Task<bool> CloseDevice(int handle) => McuSDK.McuHandles.Close(handle);
    }
}
