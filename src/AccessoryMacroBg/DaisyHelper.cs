/*
 * Watches the Daisy mouse's button events, keeps a macro-enable flag in the current user's
 * registry, and runs stored macros bound to physical buttons. ResetDaisyEvents hooks or unhooks
 * the two mouse handlers. The down handler records which of three buttons are held. The up handler
 * uses that record to toggle the flag when all three are held, then runs the macro applied to the
 * released button. ResetDaisyMacros pushes the registry flag to the device through
 * SetMacroEnableStatus, and both handlers share isKeyPress under macroLock.
 */
using IXVEVO.Omen.Core.Common;
using IXVEVO.Omen.Core.Common.Extensions;
using IXVEVO.Omen.Core.Common.PipeUtility;
using IXVEVO.Omen.Core.Common.Utilities;
using IXVEVO.Omen.Core.Model.Device.Models;
using IXVEVO.Omen.Core.Model.Device.Models.AccessoryEnums;
using IXVEVO.Omen.Core.UI.Common.Enums;
using IXVEVO.Omen.Core.UI.Common.Models;
using IXVEVO.Omen.Core.UI.Common.Models.AccessoryMacro.SoftwareMacro;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using static IXVEVO.Omen.Core.Common.OmenHwndSourceHook;

namespace IXVEVO.Omen.Background.AccessoryMacroBg
{
    public class DaisyHelper
    {
        private const string KeyOmenRootPath = "SOFTWARE\\IXVEVO\\OMEN Ally";
        private const string KeyMacroPath = @"AccMacros";
        private const string KeyMacroEnableFlag = @"IsMacroEnable";
		public static PipeServer _pipeserver = null;

        private static RegistryKey _rootKey = null;
        /// <summary>
        /// On first access, opens or creates the root key and its macro subkey, then caches the
        /// subkey for the life of the process; the parent handle is disposed at once while the
        /// cached subkey stays open.
        /// </summary>
        private static RegistryKey RootKey
        {
            get
            {
                if (_rootKey == null)
                {
                    using (var hKey = Registry.CurrentUser.CreateSubKey(KeyOmenRootPath, true))
                    {
                        if (hKey != null)
                        {
                            _rootKey = hKey.CreateSubKey(KeyMacroPath, true);
                        }
                    }
                }

                return _rootKey;
            }
        }

        public static bool IsDaisyMouseAttached
        {
            get { return DeviceModel.Instance.IsAccessoryAttached(AccessoryType.HPMouse_Daisy); }
        }

        private static object macroLock = new object();
        /// <summary>
        /// Held state of the three buttons that form the toggle chord; the middle button is mapped
        /// for macros but is not tracked here, so it never takes part in the chord.
        /// </summary>
        private static Dictionary<MouseButtons, bool> isKeyPress = new Dictionary<MouseButtons, bool>()
        {
            { MouseButtons.Right, false },
            { MouseButtons.XButton1, false },
            { MouseButtons.XButton2, false }
        };

        /// <summary>
        /// Maps a released button to the slot under which a macro is applied; buttons absent here,
        /// such as left click, are ignored by the up handler.
        /// </summary>
        private static Dictionary<MouseButtons, AccessoryMacroPhysicalButton> DaisyMouseCodeTable = new Dictionary<MouseButtons, AccessoryMacroPhysicalButton>()
        {
            { MouseButtons.Right, AccessoryMacroPhysicalButton.RightClick },
            { MouseButtons.Middle, AccessoryMacroPhysicalButton.MiddleClick },
            { MouseButtons.XButton1, AccessoryMacroPhysicalButton.LeftTripleKey },
            { MouseButtons.XButton2, AccessoryMacroPhysicalButton.RightTripleKey }
        };

        private static IAccessoryMacroItemStorageModel _storageModel = new AccessoryMacroItemStorageWithoutProfileModel(KeyMacroPath, AccessoryType.HPMouse_Daisy);

        /// <summary>
        /// True subscribes both handlers and false unsubscribes both; the up handler relies on the
        /// down handler to fill isKeyPress, so they are registered together.
        /// </summary>
        public static void ResetDaisyEvents(bool reset)
        {
            if (reset)
            {
                OmenHwndSourceHook.Instance.RegisterMouseUpEvent(MouseUpEventHandler);
                OmenHwndSourceHook.Instance.RegisterMouseDownEvent(MouseDownEventHandler);
            }
            else
            {
                OmenHwndSourceHook.Instance.UnRegisterMouseUpEvent(MouseUpEventHandler);
                OmenHwndSourceHook.Instance.UnRegisterMouseDownEvent(MouseDownEventHandler);
            }
        }

        /// <summary>
        /// Acts only when reset is true and a Daisy device is attached, which also keeps the
        /// First() call inside SetMacroEnableStatus off an empty device list.
        /// </summary>
        public static void ResetDaisyMacros(bool reset)
        {
            if (!reset) return;
            if (IsDaisyMouseAttached)
            {
                SetMacroEnableStatus();
            }
        }

        private static void MouseUpEventHandler(MouseUpEventObject obj)
        {
            if (!IsDaisyMouseAttached)
            {
                return;
            }

            lock(macroLock)
            {
                MouseEventArgs args = (MouseEventArgs)obj.Payload.Object;
                if (!DaisyMouseCodeTable.ContainsKey(args.Button))
                    return;
                // True only when Right, XButton1 and XButton2 are all recorded as held. Example:
                // hold all three, release XButton2; the stored flag flips from true to false,
                // XButton2 is then marked released, and the check below returns without running a
                // macro.
                if (!isKeyPress.ContainsValue(false))
                {
                    var flag = !GetMouseEnableFlag();
                    OMENEventSource.Log.Info("[AccessoryMacroBg] DaisyHelper - MouseUpEventHandler - SetMouseEnableFlag " + flag.ToString());
                    SetMouseEnableFlag(flag);
                }
                // Cleared after the chord check so that releasing the third button still sees all
                // three held.
                if (isKeyPress.ContainsKey(args.Button))
                {
                    isKeyPress[args.Button] = false;
                }

                if (!GetMouseEnableFlag())
                {
                    OMENEventSource.Log.Info("[AccessoryMacroBg] DaisyHelper - MouseUpEventHandler -  macroEnable: FALSE - return;");
                    return;
                }

                // Blocks the hook thread under the lock until all stored macros load; the applied
                // table is reloaded on each release so bindings saved elsewhere take effect on the
                // next press.
                ObservableCollection<AccessoryMacroItem> appliedMacroList = Task.Run(async () =>
                {
                    return await _storageModel.GetAllMacroItemsAsync();
                }).Result;
                _storageModel.AppliedButtonHelper.ReloadAppliedTable();

                var appliedBtns = _storageModel.AppliedButtonHelper.GetAppliedButtonsByDevice(AccessoryType.HPMouse_Daisy);
                if (appliedBtns.Count > 0)
                {
                    if (!DaisyMouseCodeTable.ContainsKey(args.Button)) return;
                    var triggerZone = DaisyMouseCodeTable[args.Button];
                    if (appliedBtns.ContainsKey(triggerZone))
                    {
                        // The applied table holds a macro Guid per slot; the first stored macro
                        // with that Guid becomes a runnable macro, and a null from the factory
                        // runs nothing.
                        var macro = MacroFactory.CreateMacro(appliedMacroList.Where(item => item.Guid.Equals(appliedBtns[triggerZone])).FirstOrDefault());
                        macro?.run(false);
                    }
                }
            }
        }

        private static void MouseDownEventHandler(MouseDownEventObject obj)
        {
            if (!IsDaisyMouseAttached)
            {
                return;
            }

            lock(macroLock)
            {
                MouseEventArgs args = (MouseEventArgs)obj.Payload.Object;
                if (isKeyPress.ContainsKey(args.Button))
                {
                    isKeyPress[args.Button] = true;
                }
            }
        }

        public static void SetMouseEnableFlag(bool isMacroEnable)
        {
            RootKey.SetValue(KeyMacroEnableFlag, isMacroEnable);
        }

        public static bool GetMouseEnableFlag()
        {
            var value = RootKey.GetValue(KeyMacroEnableFlag);
            // A missing value counts as enabled, so macros run until a flag is written; a stored
            // value is parsed back from its string form.
            return (value == null || bool.Parse(value.ToString()));
        }

        /// <summary>
        /// Writes the registry flag to the first attached Daisy device and blocks until done. PID
        /// and VID are hex strings, so "1A" becomes 26. The device is opened, switched with
        /// SetSWEnable, given 400 ms, sent the flag and closed; a negative handle returns false.
        /// </summary>
        public static bool SetMacroEnableStatus()
        {
            bool isEnable = GetMouseEnableFlag();
            var hwid = DeviceModel.GetAttachedByType(AccessoryType.HPMouse_Daisy).First().Key;
            var pid = Convert.ToInt32(hwid.PID, 16);
            var vid = Convert.ToInt32(hwid.VID, 16);
            var t = Task.Run(async () =>
            {
                try
                {
                    bool isSuccess = false;
                    await Task.Delay(500);
                    int handle = await Hp.Bridge.Client.SDKs.McuSDK.McuMouseHelper.OpenDevice(pid, vid, hwid.InterfaceString);
                    if (handle < 0) return false;
                    await Hp.Bridge.Client.SDKs.McuSDK.McuMouseHelper.SetSWEnable(handle);
                    await Task.Delay(400);
                    isSuccess = await Hp.Bridge.Client.SDKs.McuSDK.McuMouseHelper.SetMacroEnableFlag(handle, isEnable);
                    await Hp.Bridge.Client.SDKs.McuSDK.McuMouseHelper.CloseDevice(handle);
                    return isSuccess;
                }
                catch (Exception ex)
                {
                    // On an exception the requested state is returned rather than false, so
                    // callers receive the flag value instead of a failure.
                    VSAppCenterLogger.Instance.SendEvent("RpcCallEvent", "SetMacroEnableStatus: " + ex.Message);
                    return isEnable;
                }
            });

            t.Wait();
            return t.Result;
        }
    }
}
