// Stand-in for the two devices, the HP 435 Woodstock keyboard and the Daisy mouse, which can't be had here:
// the ids each enumerates with and what it keeps in its memory while it is plugged in.
using IXVEVO.Omen.Core.UI.Common.Enums;
using IXVEVO.Omen.Core.UI.Common.Models;
using System;
using System.Collections.Concurrent;

namespace IXVEVO.Omen.Core.Model.Device.Models
{
    public class AccessoryDevice
    {
        public AccessoryDevice(int pid, int vid, string interfaceString)
        {
            PID = pid.ToString("X4");
            VID = vid.ToString("X4");
            InterfaceString = interfaceString;
        }

        public string PID { get; }
        public string VID { get; }
        public string InterfaceString { get; }

        // Woodstock: the code of the key that sent its last F24, and the macros written to its keys.
        public byte F24KeyCode { get; set; }
        public ConcurrentDictionary<AccessoryMacroPhysicalButton, AccessoryMacroItem> Macros { get; } = new ConcurrentDictionary<AccessoryMacroPhysicalButton, AccessoryMacroItem>();

        // Daisy: the macro on/off flag.
        public bool? MacroEnableFlag { get; set; }

        public bool Is(int pid, int vid) => Convert.ToInt32(PID, 16) == pid && Convert.ToInt32(VID, 16) == vid;
    }
}
