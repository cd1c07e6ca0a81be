// Stand-in for the hub's telemetry (Visual Studio App Center), which can't be had here: an event is written to the console.
using System;

namespace IXVEVO.Omen.Core.Common.Utilities
{
    public class VSAppCenterLogger
    {
        public static VSAppCenterLogger Instance { get; } = new VSAppCenterLogger();
        public void SendEvent(string name, string message) => Console.WriteLine($"EVENT {name}: {message}");
    }
}
