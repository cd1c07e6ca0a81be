// Stand-in for the hub's framework (IXVEVO.Omen.Core and its profile service), which can't be had here:
// the background entry's base, the window hook's events, logging, the attached accessories and the current
// profile, kept in memory, with the calls through which the host raises what the hub would.
using IXVEVO.Omen.Core.Model.Device.Models.AccessoryEnums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Input;

namespace IXVEVO.Omen.Core.Background.Basic
{
    public class BaseEntry
    {
        public virtual bool Initial() => true;
    }
}

namespace IXVEVO.Omen.Core.Common
{
    public class EventPayload
    {
        public object Object { get; set; }
    }

    public class HookEventObject
    {
        public HookEventObject(object payload) { Payload = new EventPayload { Object = payload }; }
        public EventPayload Payload { get; }
    }

    public class KeyUpEventObject : HookEventObject
    {
        public KeyUpEventObject(KeyboardHookEventArgs args) : base(args) { }
    }

    public class KeyboardHookEventArgs
    {
        public KeyboardHookEventArgs(Key key) { Key = key; }
        public Key Key { get; }
    }

    public class DeviceChangeEventObject
    {
        public int Pid { get; set; }
        public bool IsConnected { get; set; }
    }

    public class OmenHwndSourceHook
    {
        public static OmenHwndSourceHook Instance { get; } = new OmenHwndSourceHook();
        private readonly Dictionary<Type, Delegate> handlers = new Dictionary<Type, Delegate>();

        public class MouseUpEventObject : HookEventObject
        {
            public MouseUpEventObject(MouseEventArgs args) : base(args) { }
        }

        public class MouseDownEventObject : HookEventObject
        {
            public MouseDownEventObject(MouseEventArgs args) : base(args) { }
        }

        public void RegisterKeyUpEvent(Action<KeyUpEventObject> handler) => Register(handler);
        public void UnRegisterKeyUpEvent(Action<KeyUpEventObject> handler) => UnRegister(handler);
        public void RegisterMouseUpEvent(Action<MouseUpEventObject> handler) => Register(handler);
        public void UnRegisterMouseUpEvent(Action<MouseUpEventObject> handler) => UnRegister(handler);
        public void RegisterMouseDownEvent(Action<MouseDownEventObject> handler) => Register(handler);
        public void UnRegisterMouseDownEvent(Action<MouseDownEventObject> handler) => UnRegister(handler);
        public void RegisterDeviceChangeEvent(Action<DeviceChangeEventObject> handler) => Register(handler);

        // The host raises an event to the handlers registered at that moment.
        public void Raise<T>(T eventObject)
        {
            Delegate handler;
            lock (handlers) handlers.TryGetValue(typeof(T), out handler);
            (handler as Action<T>)?.Invoke(eventObject);
        }

        public void Clear()
        {
            lock (handlers) handlers.Clear();
        }

        private void Register<T>(Action<T> handler)
        {
            lock (handlers) handlers[typeof(T)] = Delegate.Combine(handlers.TryGetValue(typeof(T), out var old) ? old : null, handler);
        }

        private void UnRegister<T>(Action<T> handler)
        {
            lock (handlers) if (handlers.TryGetValue(typeof(T), out var old)) handlers[typeof(T)] = Delegate.Remove(old, handler);
        }
    }

    public class OMENEventSource
    {
        public static OMENEventSource Log { get; } = new OMENEventSource();
        public void Info(string message) => Console.WriteLine("INFO  " + message);
        public void Error(string message) => Console.WriteLine("ERROR " + message);
    }
}

namespace IXVEVO.Omen.Core.Common.Extensions
{
    public static class LogExtensions
    {
        public static void LogInfo(this object source, string message, string method) =>
            OMENEventSource.Log.Info($"{source.GetType().Name}.{method}: {message}");
    }
}

namespace IXVEVO.Omen.Core.Common.PipeUtility
{
    public class PipeServer
    {
    }
}

namespace IXVEVO.Omen.Core.Model.Device.Models.AccessoryEnums
{
    public enum AccessoryType
    {
        HP_435_Wireless_Keyboard_Woodstock,
        HPMouse_Daisy
    }
}

namespace IXVEVO.Omen.Core.Model.Device.Models
{
    public class DeviceModel
    {
        private const int HpVid = 1008;
        public static DeviceModel Instance { get; } = new DeviceModel();

        // Product ids; the Daisy's is this stand-in's own.
        public static readonly Dictionary<int, AccessoryType> PidTable = new Dictionary<int, AccessoryType>
        {
            { 8001, AccessoryType.HP_435_Wireless_Keyboard_Woodstock },
            { 0x0A4B, AccessoryType.HPMouse_Daisy }
        };

        private static readonly Dictionary<AccessoryDevice, AccessoryType> attached = new Dictionary<AccessoryDevice, AccessoryType>();

        public bool IsAccessoryAttached(AccessoryType type)
        {
            lock (attached) return attached.ContainsValue(type);
        }

        public static Dictionary<AccessoryDevice, AccessoryType> GetAttachedByType(AccessoryType type)
        {
            lock (attached) return attached.Where(d => d.Value == type).ToDictionary(d => d.Key, d => d.Value);
        }

        // The host plugs a new device in, or the device out; both give the product id that the device-change event carries.
        public int Attach(AccessoryType type)
        {
            var pid = Detach(type);
            lock (attached) attached.Add(new AccessoryDevice(pid, HpVid, type == AccessoryType.HPMouse_Daisy ? "mi_00" : "mi_02"), type);
            return pid;
        }

        public int Detach(AccessoryType type)
        {
            lock (attached)
                foreach (var device in attached.Where(d => d.Value == type).ToList())
                    attached.Remove(device.Key);
            return PidTable.First(p => p.Value == type).Key;
        }
    }
}

namespace IXVEVO.Omen.Features.Services.Profiles.Common.ProfileService
{
    public class ProfileManager
    {
        public static ProfileManager Instance { get; } = new ProfileManager();
        private Action profileChanged;

        public string CurrentProfile { get; private set; } = "Default";

        public void SubscribeProfileChanged(Action handler) => profileChanged += handler;

        // The host switches the current profile, and the subscribers are told.
        public void SwitchProfile(string name)
        {
            CurrentProfile = name;
            profileChanged?.Invoke();
        }

        public void Clear() => profileChanged = null;
    }
}
