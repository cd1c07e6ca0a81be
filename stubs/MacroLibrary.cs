// Stand-in for the hub's accessory-macro library (IXVEVO.Omen.Core.UI.Common), which can't be had here:
// macros and the buttons they are applied to, kept in the registry under HKCU\SOFTWARE\IXVEVO\OMEN Ally\<path>;
// writing a macro to a device's key; and playing one, which here prints the keys it would type.
using IXVEVO.Omen.Core.Model.Device.Models;
using IXVEVO.Omen.Core.Model.Device.Models.AccessoryEnums;
using IXVEVO.Omen.Core.UI.Common.Enums;
using IXVEVO.Omen.Features.Services.Profiles.Common.ProfileService;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace IXVEVO.Omen.Core.UI.Common.Enums
{
    public enum AccessoryMacroPhysicalButton
    {
        P1, P2, P3, P4, WheelClick, RightClick, MiddleClick, LeftTripleKey, RightTripleKey
    }
}

namespace IXVEVO.Omen.Core.UI.Common.Models
{
    public class AccessoryMacroItem
    {
        public string Guid { get; set; }
        public string Name { get; set; }
        public string[] Keys { get; set; }
    }

    public interface IAccessoryMacroItemStorageModel
    {
        AccessoryMacroAppliedButtonHelper AppliedButtonHelper { get; }
        Task<ObservableCollection<AccessoryMacroItem>> GetAllMacroItemsAsync();
        bool GetMacroItemByGUID(string guid, ref AccessoryMacroItem item);
        void SaveMacroItem(AccessoryMacroItem item);
        void ApplyMacro(AccessoryMacroPhysicalButton button, string guid);
    }

    // Macros are shared by all devices; the applied table of each device type is kept under the current profile.
    public class AccessoryMacroItemStorageModel : IAccessoryMacroItemStorageModel
    {
        private readonly string itemsPath;
        private readonly Func<string> appliedPath;
        private readonly AccessoryType type;

        public AccessoryMacroItemStorageModel(string path, AccessoryType type) : this(path, type, true) { }

        protected AccessoryMacroItemStorageModel(string path, AccessoryType type, bool byProfile)
        {
            var root = @"SOFTWARE\IXVEVO\OMEN Ally\" + path;
            itemsPath = root + @"\Items";
            appliedPath = () => root + @"\Applied" + (byProfile ? @"\Profiles\" + ProfileManager.Instance.CurrentProfile : "");
            this.type = type;
            AppliedButtonHelper = new AccessoryMacroAppliedButtonHelper(appliedPath);
        }

        public AccessoryMacroAppliedButtonHelper AppliedButtonHelper { get; }

        public Task<ObservableCollection<AccessoryMacroItem>> GetAllMacroItemsAsync()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(itemsPath))
                return Task.FromResult(new ObservableCollection<AccessoryMacroItem>(key.GetValueNames().Select(guid => ToItem(guid, (string[])key.GetValue(guid)))));
        }

        public bool GetMacroItemByGUID(string guid, ref AccessoryMacroItem item)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(itemsPath))
            {
                if (!(key?.GetValue(guid) is string[] value)) return false;
                item = ToItem(guid, value);
                return true;
            }
        }

        public void SaveMacroItem(AccessoryMacroItem item)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(itemsPath))
                key.SetValue(item.Guid, new[] { item.Name }.Concat(item.Keys).ToArray());
        }

        public void ApplyMacro(AccessoryMacroPhysicalButton button, string guid)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(appliedPath() + @"\" + type))
                key.SetValue(button.ToString(), guid);
        }

        private static AccessoryMacroItem ToItem(string guid, string[] value) =>
            new AccessoryMacroItem { Guid = guid, Name = value[0], Keys = value.Skip(1).ToArray() };
    }

    // The applied table of each device type is kept once, whatever the profile.
    public class AccessoryMacroItemStorageWithoutProfileModel : AccessoryMacroItemStorageModel
    {
        public AccessoryMacroItemStorageWithoutProfileModel(string path, AccessoryType type) : base(path, type, false) { }
    }

    public class AccessoryMacroAppliedButtonHelper
    {
        private readonly Func<string> path;
        private Dictionary<AccessoryType, Dictionary<AccessoryMacroPhysicalButton, string>> table = new Dictionary<AccessoryType, Dictionary<AccessoryMacroPhysicalButton, string>>();

        public AccessoryMacroAppliedButtonHelper(Func<string> path) { this.path = path; }

        public void ReloadAppliedTable()
        {
            var loaded = new Dictionary<AccessoryType, Dictionary<AccessoryMacroPhysicalButton, string>>();
            using (var key = Registry.CurrentUser.OpenSubKey(path()))
                foreach (var name in key?.GetSubKeyNames() ?? new string[0])
                    if (Enum.TryParse(name, true, out AccessoryType type))
                        using (var device = key.OpenSubKey(name))
                            loaded[type] = device.GetValueNames().ToDictionary(b => (AccessoryMacroPhysicalButton)Enum.Parse(typeof(AccessoryMacroPhysicalButton), b), b => (string)device.GetValue(b));
            table = loaded;
        }

        public Dictionary<AccessoryMacroPhysicalButton, string> GetAppliedButtonsByDevice(AccessoryType type) =>
            table.TryGetValue(type, out var buttons) ? buttons : new Dictionary<AccessoryMacroPhysicalButton, string>();
    }

    public interface IAccessoryMacroHIDCommandModel
    {
        Task RestoreDeviceToDefault();
        Task<bool> WriteAsync(AccessoryMacroItem item, AccessoryMacroPhysicalButton button);
    }

    public class AccessoryMacroHIDCommandModelV2 : IAccessoryMacroHIDCommandModel
    {
        private readonly AccessoryType type;

        public AccessoryMacroHIDCommandModelV2(AccessoryType type) { this.type = type; }

        public Task RestoreDeviceToDefault()
        {
            Device?.Macros.Clear();
            return Task.CompletedTask;
        }

        public Task<bool> WriteAsync(AccessoryMacroItem item, AccessoryMacroPhysicalButton button)
        {
            var device = Device;
            if (item == null || device == null) return Task.FromResult(false);
            device.Macros[button] = item;
            return Task.FromResult(true);
        }

        private AccessoryDevice Device => DeviceModel.GetAttachedByType(type).Keys.FirstOrDefault();
    }
}

namespace IXVEVO.Omen.Core.UI.Common.Models.AccessoryMacro.SoftwareMacro
{
    public interface IMacro
    {
        void run(bool loop);
    }

    public static class MacroFactory
    {
        public static IMacro CreateMacro(AccessoryMacroItem item) => item == null ? null : new KeyMacro(item);

        private class KeyMacro : IMacro
        {
            private readonly AccessoryMacroItem item;

            public KeyMacro(AccessoryMacroItem item) { this.item = item; }

            public void run(bool loop) => Console.WriteLine($"Typing macro {item.Name}: {string.Join(" ", item.Keys)}");
        }
    }
}
