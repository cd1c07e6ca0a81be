/*
 * Binds the keyboard's programmable keys to stored macros in two ways. ResetWoodstockMacros writes
 * each applied macro into the device. KeyUpEventHandler reacts to F24 key-ups by asking the
 * device, through the HSA client, which key produced them. It then runs the macro applied to that
 * key or launches a shell URI, and clears the result stored on the device. Both paths reload the
 * applied-button table from _storageModel, and each serializes on its own lock.
 */
using IXVEVO.Omen.AccessoryKeyboardLightingModule.Models;
using IXVEVO.Omen.Core.Common;
using IXVEVO.Omen.Core.Common.Utilities;
using IXVEVO.Omen.Core.Model.Device.Models;
using IXVEVO.Omen.Core.Model.Device.Models.AccessoryEnums;
using IXVEVO.Omen.Core.UI.Common.Enums;
using IXVEVO.Omen.Core.UI.Common.Models;
using IXVEVO.Omen.Core.UI.Common.Models.AccessoryMacro.SoftwareMacro;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace IXVEVO.Omen.Background.AccessoryMacroBg
{
    public class WoodstockHelper
    {
        private const AccessoryType WOODSTOCK = AccessoryType.HP_435_Wireless_Keyboard_Woodstock;
        private const string KeyMacroPath = @"AccMacros";
        private static readonly object locker = new object();
        private static readonly McuKBLightingHSAClient _hsaClient = new McuKBLightingHSAClient();
        /// <summary>
        /// Interface match string passed, together with keyboardPid and keyboardVid, to every
        /// device call in this class to select the keyboard interface.
        /// </summary>
        public const string keyboardCompareString = "mi_02";
        public static bool IsWoodstockAttached
        {
            get { return DeviceModel.Instance.IsAccessoryAttached(WOODSTOCK); }
        }

        // HEX code for p1, p2, p3, p4, wheel press
        private static readonly Dictionary<byte, AccessoryMacroPhysicalButton> WoodstockKeyCodeTable = new Dictionary<byte, AccessoryMacroPhysicalButton>()
        {
            { 0x10, AccessoryMacroPhysicalButton.P1 },
            { 0x11, AccessoryMacroPhysicalButton.P2 },
            { 0x12, AccessoryMacroPhysicalButton.P3 },
            { 0x13, AccessoryMacroPhysicalButton.P4 },
            { 0x14, AccessoryMacroPhysicalButton.WheelClick }
        };

        /// <summary>
        /// Device identifiers for all HSA and MCU calls here, held as decimal ints rather than the
        /// hex strings parsed in DaisyHelper.
        /// </summary>
        private static int keyboardPid = 8001;
        private static int keyboardVid = 1008;

        /// <summary>
        /// Serializes key-up handling so that two F24 events cannot interleave their query, macro
        /// run and clear steps.
        /// </summary>
        private static readonly object macroLock = new object();

        private static readonly IAccessoryMacroItemStorageModel _storageModel = new AccessoryMacroItemStorageModel(KeyMacroPath, WOODSTOCK);

        private static readonly string ClassName = nameof(WoodstockHelper);

        /// <summary>
        /// Only key-up is hooked; true registers the handler and false unregisters it.
        /// </summary>
        public static void ResetWoodstockEvents(bool reset)
        {
            if (reset)
            {
                OmenHwndSourceHook.Instance.RegisterKeyUpEvent(KeyUpEventHandler);
            }
            else
            {
                OmenHwndSourceHook.Instance.UnRegisterKeyUpEvent(KeyUpEventHandler);
            }
        }

        /// <summary>
        /// Does nothing on false or when the keyboard is absent. locker serializes resets coming
        /// from device connects and profile changes, and the calling thread blocks until every
        /// write has finished; the boolean result is discarded.
        /// </summary>
        public static void ResetWoodstockMacros(bool reset)
        {
            if (!reset)
                return;

            if (IsWoodstockAttached)
            {
                OMENEventSource.Log.Info("[AccessoryMacroBg] ResetWoodstockMacros step 1, device exist");
                lock (locker)
                {
                    OMENEventSource.Log.Info("[AccessoryMacroBg] ResetWoodstockMacros step 2, lock task");
                    Task.Run(async () =>
                    {
                        return await ResetMacroOnPKeysImpl();
                    }).Wait();
                    OMENEventSource.Log.Info("[AccessoryMacroBg] ResetWoodstockMacros end");
                }
            }
        }

        private static void KeyUpEventHandler(KeyUpEventObject obj)
        {
            lock (macroLock)
            {
                KeyboardHookEventArgs args = (KeyboardHookEventArgs)obj.Payload.Object;
                // Key-ups other than F24 are ignored.
                if (args.Key == Key.F24)
                {
                    var keyCode = GetF24ByteValue();

                    // get kbd F24 key 
                    OMENEventSource.Log.Info("AccessoryMacroBg::WoodstockHelper - KeyUpEventHandler - F24 key code = " + keyCode.ToString("X2"));
                    // 0x10 to 0x14 are the keys listed in WoodstockKeyCodeTable, and 0x20 opens
                    // the shell URI; any other code falls to default and is not cleared.
                    switch (keyCode)
                    {
                        case 0x10:
                        case 0x11:
                        case 0x12:
                        case 0x13:
                        case 0x14:
                            // Reloading before each lookup picks up bindings changed since the
                            // last press. Example: code 0x12 maps to P3; if P3 holds a Guid, that
                            // macro item is fetched and run.
                            _storageModel.AppliedButtonHelper.ReloadAppliedTable();
                            var appliedBtns = _storageModel.AppliedButtonHelper.GetAppliedButtonsByDevice(WOODSTOCK);
                            
                            var triggerZone = WoodstockKeyCodeTable[keyCode];
                            if (appliedBtns.ContainsKey(triggerZone))
                            {
                                AccessoryMacroItem item = null;
                                string guid = appliedBtns[triggerZone];
                                // When the Guid has no stored item, the handler logs and returns
                                // before the clear call below.
                                if(!_storageModel.GetMacroItemByGUID(guid, ref item))
                                {
                                    OMENEventSource.Log.Error("AccessoryMacroBg::WoodstockHelper - KeyUpEventHandler - Query macro fail;");
                                    OMENEventSource.Log.Error("AccessoryMacroBg::WoodstockHelper - KeyUpEventHandler - macro guid: " + guid + ";");
                                    return;
                                }
                                IMacro macro = MacroFactory.CreateMacro(item);
                                macro?.run(false);
                            }


                            // Resets the key code the device reported, blocking under the lock
                            // until the call completes.
                            Task.Run(async () =>
                            {
                                await _hsaClient.ClearF24ResultAsync(keyboardPid, keyboardVid, keyboardCompareString);
                            }).Wait();
                            break;
                        case 0x20:
                            string windowUrl = "omencommandcenter:";
                            // UseShellExecute lets the shell resolve the protocol scheme instead
                            // of treating the string as an executable path.
                            Process.Start(new ProcessStartInfo() { UseShellExecute = true, FileName = windowUrl });
                            Task.Run(async () =>
                            {
                                await _hsaClient.ClearF24ResultAsync(keyboardPid, keyboardVid, keyboardCompareString);
                            }).Wait();
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Blocks on the HSA query for the key code behind the last F24; an exception from the
        /// query surfaces wrapped in an AggregateException.
        /// </summary>
        private static byte GetF24ByteValue()
        {
            var t = Task.Run(async () =>
            {
                return await _hsaClient.GetKeyCodeEventNumber(keyboardPid, keyboardVid, keyboardCompareString);
            });
            t.Wait();

            return t.Result;
        }

        /// <summary>
        /// Opens the keyboard through the MCU SDK directly, clears the F24 result only for a
        /// positive handle, then closes the handle. Exceptions are logged and sent as an event
        /// rather than rethrown, and the caller blocks until the task finishes.
        /// </summary>
        private static void ClearF24ResultAsync()
        {
            Task.Run(async () =>
            {
                try
                {
                    int kbHandler = await Hp.Bridge.Client.SDKs.McuSDK2.McuKeyboardHelper.OpenDevice(keyboardPid, keyboardVid, keyboardCompareString);
                    if (kbHandler > 0)
                    {
                        var clearRes = await Hp.Bridge.Client.SDKs.McuSDK2.McuKeyboardHelper.ClearF24ResultAsync(kbHandler);
                        OMENEventSource.Log.Info("AccessoryMacroBg::WoodstockHelper - ClearF24ResultAsync- Clear F24 = " + clearRes.ToString());
                    }
                    await Hp.Bridge.Client.SDKs.McuSDK2.McuKeyboardHelper.CloseDevice(kbHandler);
                }
                catch (Exception ex)
                {
                    OMENEventSource.Log.Error($"{nameof(ClearF24ResultAsync)} of AccessoryMacroBg : {ex}");
                    //Send crash info to Server by VSAppCenter
                    VSAppCenterLogger.Instance.SendEvent("RpcCallEvent", $"{nameof(ClearF24ResultAsync)}: of AccessoryMacroBg " + ex.Message);
                }
            }).Wait();
        }

        /// <summary>
        /// Restores the keyboard to defaults, then writes each applied macro into its slot. Returns
        /// true when the keyboard is absent. Returns false when the macro list is null, when any
        /// step throws, or when some slot fails all three attempts.
        /// </summary>
        private static async Task<bool> ResetMacroOnPKeysImpl()
        {
            OMENEventSource.Log.Info("[AccessoryMacroBg] WoodstockHelper - ResetMacroOnPKeysImpl start");
            if (!IsWoodstockAttached)
            {
                OMENEventSource.Log.Info("[AccessoryMacroBg] WoodstockHelper - ResetMacroOnPKeysImpl - Woodstock is not attached, return");
                return true;
            }
            bool totalSuccess = true;
            try
            {
                IAccessoryMacroHIDCommandModel hidCommandModel = new AccessoryMacroHIDCommandModelV2(WOODSTOCK);
                await hidCommandModel.RestoreDeviceToDefault();
                // Loads macros through a separate storage model instance on a pool thread and
                // blocks on the result.
                ObservableCollection<AccessoryMacroItem> macroList = Task.Run(async () =>
                {
                    IAccessoryMacroItemStorageModel storageModel = new AccessoryMacroItemStorageModel(KeyMacroPath, WOODSTOCK);
                    return await storageModel.GetAllMacroItemsAsync();
                }).Result;
                if (macroList == null)
                    return false;//return if no macro
                
                _storageModel.AppliedButtonHelper.ReloadAppliedTable();
                var appliedBtns = _storageModel.AppliedButtonHelper.GetAppliedButtonsByDevice(WOODSTOCK);
                int retryCount = 0;
                // Pauses 150 ms after the restore before the first write.
                await Task.Delay(150);
                OMENEventSource.Log.Info("[AccessoryMacroBg] WoodstockHelper - ResetMacroOnPKeysImpl - _appliedBtns count = " + appliedBtns.Count.ToString());
                foreach (var item in appliedBtns)
                {
                    OMENEventSource.Log.Info("[AccessoryMacroBg] WoodstockHelper - ResetMacroOnPKeysImpl - " + item.Key.ToString() + " with macro = " + item.Value.ToString());
                }
                foreach (var target in appliedBtns)
                {
                    var macro = macroList.Where(item => item.Guid.Equals(target.Value));
                    retryCount = 0;
                    // Up to three attempts per slot, and only the third failure clears
                    // totalSuccess. Example: fail, fail, succeed logs success with retry 3 and
                    // keeps the result true; three failures log an error and set it false, then
                    // the next slot is tried.
                    while (retryCount < 3)
                    {
                        retryCount++;
                        OMENEventSource.Log.Info("[AccessoryMacroBg] WoodstockHelper - ResetMacroOnPKeysImpl - writting " + target.Key.ToString() + " with macro = " + target.Value.ToString());
                        // FirstOrDefault passes null to WriteAsync when no stored macro has the
                        // applied Guid.
                        if (await hidCommandModel.WriteAsync(macro.FirstOrDefault(), target.Key))
                        {
                            OMENEventSource.Log.Info("[AccessoryMacroBg] WoodstockHelper - ResetMacroOnPKeysImpl - Write macro finally success in " + target.Key.ToString() + " with retry- " + retryCount.ToString());
                            break;
                        }
                        else
                        {
                            if (retryCount == 3)
                            {
                                OMENEventSource.Log.Error("[AccessoryMacroBg] WoodstockHelper - ResetMacroOnPKeysImpl - Write macro fail in " + target.Key.ToString() + " with retry- " + retryCount.ToString());
                                totalSuccess = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the restore or a write, skips the remaining
                // writes and reports failure.
                totalSuccess = false;
                OMENEventSource.Log.Error(ClassName + "::ResetMacroOnPKeysImpl - catch exception: " + ex.ToString());
            }
            return totalSuccess;
        }
    }
}
