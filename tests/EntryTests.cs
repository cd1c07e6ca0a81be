/*
 * Drives Entry as the hub would: each test writes applied macros to HKCU, attaches devices, runs
 * Initial, then raises key, mouse, device-change and profile events through OmenHwndSourceHook and
 * ProfileManager. Results are read from the attached devices' memory and from console output
 * captured in a StringWriter, where printed markers such as "Typing macro" are counted. The hook,
 * profile subscribers, device list and registry keys are process-wide, so the constructor resets
 * them and parallel runs are off. Expectations that may complete after the raising call returns
 * are polled with WaitUntil.
 */
using IXVEVO.Omen.Core.Common;
using IXVEVO.Omen.Core.Model.Device.Models;
using IXVEVO.Omen.Core.Model.Device.Models.AccessoryEnums;
using IXVEVO.Omen.Core.UI.Common.Enums;
using IXVEVO.Omen.Core.UI.Common.Models;
using IXVEVO.Omen.Features.Services.Profiles.Common.ProfileService;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Input;
using Xunit;
using static IXVEVO.Omen.Core.Common.OmenHwndSourceHook;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXVEVO.Omen.Background.AccessoryMacroBg.Tests
{
    // Each test starts from no device, no handler, no macro, and macros on, and runs Entry as the hub does.
    public class EntryTests : IDisposable
    {
        private const AccessoryType Woodstock = AccessoryType.HP_435_Wireless_Keyboard_Woodstock;
        private const AccessoryType Daisy = AccessoryType.HPMouse_Daisy;
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// Kept so Dispose can restore it; xUnit makes a new instance, and so a new capture, for
        /// each test.
        /// </summary>
        private readonly TextWriter console = Console.Out;

        public EntryTests()
        {
            // Handlers from earlier Entry instances would otherwise still fire and add to the
            // counts.
            OmenHwndSourceHook.Instance.Clear();
            // Only subscribers are cleared; CurrentProfile keeps whatever an earlier test switched
            // to, and tests that apply and start under one profile don't depend on its name.
            ProfileManager.Instance.Clear();
            DeviceModel.Instance.Detach(Woodstock);
            DeviceModel.Instance.Detach(Daisy);
            // With false, a missing key does not throw; Applied holds every profile's tables and
            // the Daisy's.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\IXVEVO\OMEN Ally\AccMacros\Items", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\IXVEVO\OMEN Ally\AccMacros\Applied", false);
            // Capture starts on the next line, so any output from this call is not counted.
            DaisyHelper.SetMouseEnableFlag(true);
            // Synchronized so that writes from any thread go through one lock.
            Console.SetOut(TextWriter.Synchronized(output));
            new AccessoryMacroItemStorageModel("AccMacros", Woodstock).SaveMacroItem(new AccessoryMacroItem { Guid = "g1", Name = "Hello", Keys = new[] { "H", "i" } });
            new AccessoryMacroItemStorageModel("AccMacros", Woodstock).SaveMacroItem(new AccessoryMacroItem { Guid = "g2", Name = "Bye", Keys = new[] { "B" } });
        }

        public void Dispose() => Console.SetOut(console);

        [Fact]
        public void WoodstockAttachedAtStartHoldsTheProfilesAppliedMacros()
        {
            Apply(Woodstock, AccessoryMacroPhysicalButton.P1, "g1");
            Apply(Woodstock, AccessoryMacroPhysicalButton.WheelClick, "g2");
            Start(Woodstock);

            var macros = Device(Woodstock).Macros;
            Assert.Equal(2, macros.Count);
            Assert.Equal("Hello", macros[AccessoryMacroPhysicalButton.P1].Name);
            Assert.Equal("Bye", macros[AccessoryMacroPhysicalButton.WheelClick].Name);
        }

        [Fact]
        public void PKeyRunsItsAppliedMacroAndClearsTheCode()
        {
            Apply(Woodstock, AccessoryMacroPhysicalButton.P2, "g1");
            Apply(Woodstock, AccessoryMacroPhysicalButton.P3, "unsaved");
            Start(Woodstock);

            PressKey(0x11);
            // Count totals the whole output, so each assertion counts every press so far.
            Assert.Equal(1, Count("Typing macro Hello"));
            Assert.Equal(0, Device(Woodstock).F24KeyCode);

            PressKey(0x12);
            PressKey(0x10);
            // Neither later press types a macro, and a Query macro fail line is expected instead.
            Assert.Equal(1, Count("Typing macro"));
            Assert.Contains("Query macro fail", output.ToString());
        }

        [Fact]
        public void OmenKeyOpensTheCommandCenter()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // A script named "omencommandcenter:" sits in a new temp folder put first on PATH;
            // when run, it touches "<script>.opened", the marker polled below.
            var app = Path.Combine(Directory.CreateDirectory(folder).FullName, "omencommandcenter:");
            File.WriteAllText(app, "#!/bin/sh\ntouch \"$0.opened\"\n");
            Process.Start("chmod", "+x \"" + app + "\"").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", folder + ":" + Environment.GetEnvironmentVariable("PATH"));
            Start(Woodstock);

            PressKey(0x20);
            Assert.True(WaitUntil(() => File.Exists(app + ".opened")));
            Assert.Equal(0, Device(Woodstock).F24KeyCode);
        }

        [Fact]
        public void ProfileChangeRewritesTheKeyboard()
        {
            // Gaming gets P4 → g2 and Default gets P1 → g1; ending on Default makes Entry start
            // with P1.
            ProfileManager.Instance.SwitchProfile("Gaming");
            Apply(Woodstock, AccessoryMacroPhysicalButton.P4, "g2");
            ProfileManager.Instance.SwitchProfile("Default");
            Apply(Woodstock, AccessoryMacroPhysicalButton.P1, "g1");
            Start(Woodstock);

            // With Entry subscribed, the keyboard is expected to end up holding only Gaming's P4
            // macro, with P1 removed.
            ProfileManager.Instance.SwitchProfile("Gaming");
            var macros = Device(Woodstock).Macros;
            Assert.True(WaitUntil(() => macros.Count == 1 && macros.ContainsKey(AccessoryMacroPhysicalButton.P4)));
        }

        [Fact]
        public void DaisyGetsTheRegistrysFlagAtStartAndHoldingItsButtonsTogglesIt()
        {
            // The flag is stored as false before start, so the mouse is expected to receive false.
            DaisyHelper.SetMouseEnableFlag(false);
            Start(Daisy);

            Assert.False(Device(Daisy).MacroEnableFlag);
            var buttons = new[] { MouseButtons.Right, MouseButtons.XButton1, MouseButtons.XButton2 };
            // All downs come before any up, so the three buttons are held together; the stored
            // flag is then expected to flip to true.
            foreach (var button in buttons) OmenHwndSourceHook.Instance.Raise(new MouseDownEventObject(new MouseEventArgs(button, 1, 0, 0, 0)));
            foreach (var button in buttons) OmenHwndSourceHook.Instance.Raise(new MouseUpEventObject(new MouseEventArgs(button, 1, 0, 0, 0)));
            Assert.True(DaisyHelper.GetMouseEnableFlag());
        }

        [Fact]
        public void DaisyReleaseRunsItsAppliedMacroWhileMacrosAreOn()
        {
            Apply(Daisy, AccessoryMacroPhysicalButton.RightClick, "g1");
            Apply(Daisy, AccessoryMacroPhysicalButton.LeftTripleKey, "g2");
            Start(Daisy);

            Click(MouseButtons.Right);
            // LeftTripleKey holds g2, yet a left click types nothing, so the total stays at one.
            Click(MouseButtons.Left);
            Assert.Equal(1, Count("Typing macro"));
            Assert.Equal(1, Count("Typing macro Hello"));

            // With macros off, a further click adds no macro.
            DaisyHelper.SetMouseEnableFlag(false);
            Click(MouseButtons.XButton1);
            Assert.Equal(1, Count("Typing macro"));
        }

        [Fact]
        public void UnpluggingStopsPressesAndPluggingInResetsTheDevice()
        {
            Apply(Woodstock, AccessoryMacroPhysicalButton.P1, "g1");
            Apply(Daisy, AccessoryMacroPhysicalButton.RightClick, "g2");
            Start(Woodstock, Daisy);

            Plug(Woodstock, false);
            Plug(Daisy, false);
            // Raised with no keyboard attached: nothing is expected to be typed or logged under
            // KeyUpEventHandler.
            OmenHwndSourceHook.Instance.Raise(new KeyUpEventObject(new KeyboardHookEventArgs(Key.F24)));
            Click(MouseButtons.Right);
            Assert.Equal(0, Count("Typing macro"));
            Assert.Equal(0, Count("KeyUpEventHandler"));

            // Attach makes new devices with empty memory, so the Hello found below must have been
            // written after the plug-in event.
            Plug(Woodstock, true);
            Plug(Daisy, true);
            Assert.Equal("Hello", Device(Woodstock).Macros[AccessoryMacroPhysicalButton.P1].Name);
            Assert.True(Device(Daisy).MacroEnableFlag);
            // A key press and a right click are expected to type Hello and Bye once each.
            PressKey(0x10);
            Click(MouseButtons.Right);
            Assert.Equal(1, Count("Typing macro Hello"));
            Assert.Equal(1, Count("Typing macro Bye"));
        }

        [Fact]
        public void WritingAnUnsavedMacroIsTriedThreeTimesThenLogged()
        {
            Apply(Woodstock, AccessoryMacroPhysicalButton.P1, "unsaved");
            Start(Woodstock);

            // Both strings are matched exactly as printed: three write attempts, then one error
            // line.
            Assert.Equal(3, Count("writting P1"));
            Assert.Equal(1, Count("ERROR [AccessoryMacroBg] WoodstockHelper - ResetMacroOnPKeysImpl - Write macro fail in P1 with retry- 3"));
        }

        /// <summary>
        /// Daisy uses the table that ignores the profile, as Program.Storage does.
        /// </summary>
        private static void Apply(AccessoryType type, AccessoryMacroPhysicalButton button, string guid) =>
            (type == Daisy ? new AccessoryMacroItemStorageWithoutProfileModel("AccMacros", type) : new AccessoryMacroItemStorageModel("AccMacros", type)).ApplyMacro(button, guid);

        private static void Start(params AccessoryType[] devices)
        {
            foreach (var device in devices) DeviceModel.Instance.Attach(device);
            Assert.True(new Entry().Initial());
        }

        /// <summary>
        /// Single throws unless exactly one device of the type is attached.
        /// </summary>
        private static AccessoryDevice Device(AccessoryType type) => DeviceModel.GetAttachedByType(type).Keys.Single();

        private static void Plug(AccessoryType type, bool connected)
        {
            var pid = connected ? DeviceModel.Instance.Attach(type) : DeviceModel.Instance.Detach(type);
            OmenHwndSourceHook.Instance.Raise(new DeviceChangeEventObject { Pid = pid, IsConnected = connected });
        }

        private static void PressKey(byte code)
        {
            // This is the code the keyboard would report for the pressed key, set before F24 is
            // raised.
            Device(Woodstock).F24KeyCode = code;
            OmenHwndSourceHook.Instance.Raise(new KeyUpEventObject(new KeyboardHookEventArgs(Key.F24)));
        }

        private static void Click(MouseButtons button)
        {
            var args = new MouseEventArgs(button, 1, 0, 0, 0);
            OmenHwndSourceHook.Instance.Raise(new MouseDownEventObject(args));
            OmenHwndSourceHook.Instance.Raise(new MouseUpEventObject(args));
        }

        /// <summary>
        /// Regex.Escape makes brackets and dashes match literally; the result counts
        /// non-overlapping matches since the constructor.
        /// </summary>
        private int Count(string text) => Regex.Matches(output.ToString(), Regex.Escape(text)).Count;

        private static bool WaitUntil(Func<bool> condition)
        {
            // Up to 100 checks 100 ms apart, about 10 seconds, then one last check whose result is
            // returned.
            for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }
    }
}
