// Example host: does the hub background service's part for AccessoryMacroBg on the stand-ins in stubs/.
// It plugs in the devices named on its command line, starts Entry, then raises what one line of standard input says.
using IXVEVO.Omen.Core.Common;
using IXVEVO.Omen.Core.Model.Device.Models;
using IXVEVO.Omen.Core.Model.Device.Models.AccessoryEnums;
using IXVEVO.Omen.Core.UI.Common.Enums;
using IXVEVO.Omen.Core.UI.Common.Models;
using IXVEVO.Omen.Features.Services.Profiles.Common.ProfileService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Input;
using static IXVEVO.Omen.Core.Common.OmenHwndSourceHook;

namespace IXVEVO.Omen.Background.AccessoryMacroBg.Example
{
    /// <summary>
    /// State lives in process-wide singletons and the registry, so each command acts on what Entry
    /// registered and stored.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Lookup is case-sensitive; an unknown name throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, AccessoryType> Devices = new Dictionary<string, AccessoryType>
        {
            { "woodstock", AccessoryType.HP_435_Wireless_Keyboard_Woodstock },
            { "daisy", AccessoryType.HPMouse_Daisy }
        };

        public static void Main(string[] args)
        {
            // This runs outside the try, so an unknown name ends the program before Entry starts;
            // Attach removes any device of the type first, so a repeated name leaves one device.
            foreach (var name in args)
                DeviceModel.Instance.Attach(Devices[name]);
            new Entry().Initial();

            string line;
            // Null at end of input ends the program.
            while ((line = Console.ReadLine()) != null)
            {
                // RemoveEmptyEntries drops repeated spaces; tabs do not separate words.
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // A short line, an unknown device or an unparsable value is printed with its line,
                // and reading goes on.
                try
                {
                    if (words.Length > 0) Run(words);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"{line}: {ex.Message}");
                }
            }
        }

        private static void Run(string[] words)
        {
            var hook = OmenHwndSourceHook.Instance;
            switch (words[0])
            {
                case "attach":
                case "detach":
                    var connected = words[0] == "attach";
                    var type = Devices[words[1]];
                    // Both calls return the type's product id for the event; Attach puts in a
                    // fresh device with empty memory.
                    var pid = connected ? DeviceModel.Instance.Attach(type) : DeviceModel.Instance.Detach(type);
                    hook.Raise(new DeviceChangeEventObject { Pid = pid, IsConnected = connected });
                    break;
                case "profile":
                    ProfileManager.Instance.SwitchProfile(words[1]);
                    break;
                case "macro":
                    // The items key does not depend on the device type, so the macro can be
                    // applied to either device; "macro g3 Fire A B" saves keys A and B.
                    Storage("woodstock").SaveMacroItem(new AccessoryMacroItem { Guid = words[1], Name = words[2], Keys = words.Skip(3).ToArray() });
                    break;
                case "apply":
                    // Button names must match in exact case, e.g. "apply daisy RightClick g1"; the
                    // guid is not checked.
                    Storage(words[1]).ApplyMacro((AccessoryMacroPhysicalButton)Enum.Parse(typeof(AccessoryMacroPhysicalButton), words[2]), words[3]);
                    break;
                case "key":
                    // The code is read as hex, so "11" gives 17; with no keyboard attached, First
                    // throws before anything is raised.
                    DeviceModel.GetAttachedByType(AccessoryType.HP_435_Wireless_Keyboard_Woodstock).Keys.First().F24KeyCode = Convert.ToByte(words[1], 16);
                    hook.Raise(new KeyUpEventObject(new KeyboardHookEventArgs(Key.F24)));
                    break;
                case "down":
                    // Kept separate from up so that buttons can be held together before any is
                    // released.
                    hook.Raise(new MouseDownEventObject(MouseArgs(words[1])));
                    break;
                case "up":
                    hook.Raise(new MouseUpEventObject(MouseArgs(words[1])));
                    break;
                case "enable":
                    // The flag is written to the mouse only when one is attached.
                    DaisyHelper.SetMouseEnableFlag(bool.Parse(words[1]));
                    if (DaisyHelper.IsDaisyMouseAttached)
                        Console.WriteLine("Daisy macro flag written to the mouse: " + DaisyHelper.SetMacroEnableStatus());
                    break;
                default:
                    Console.WriteLine("unknown command: " + words[0]);
                    break;
            }
        }

        /// <summary>
        /// A new storage is made per command; any word but daisy, even an unknown one, gets the
        /// keyboard's per-profile table.
        /// </summary>
        private static IAccessoryMacroItemStorageModel Storage(string device) => device == "daisy"
            ? new AccessoryMacroItemStorageWithoutProfileModel("AccMacros", AccessoryType.HPMouse_Daisy)
            : new AccessoryMacroItemStorageModel("AccMacros", AccessoryType.HP_435_Wireless_Keyboard_Woodstock);

        private static MouseEventArgs MouseArgs(string button) =>
            new MouseEventArgs((MouseButtons)Enum.Parse(typeof(MouseButtons), button), 1, 0, 0, 0);
    }
}
