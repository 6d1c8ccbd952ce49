// Stand-in for the Unity engine's Input System: the low-level state and raw events. A state event
// carries a device's raw report as bytes, behind a header of the stand-in's own size.
// Nothing here is Unity's own code.
using System;
using System.Runtime.InteropServices;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.LowLevel
{
    public enum InputUpdateType
    {
        None,
        Dynamic,
        Editor,
    }

    public static class InputState
    {
        /// <summary>Counts input updates: one at the start of every frame.</summary>
        public static uint updateCount => InputHost.updateCount;

        /// <summary>The player has only the per-frame update, never the editor's.</summary>
        public static InputUpdateType currentUpdateType => InputUpdateType.Dynamic;

        /// <summary>Writes a control's value at once, ahead of the next update.</summary>
        public static void Change<TValue>(InputControl<TValue> control, TValue state) where TValue : struct
        {
            control.Write(state);
            control.device.HostChanged();
        }
    }

    /// <summary>A state struct that names the format of the raw report it reads.</summary>
    public interface IInputStateTypeInfo
    {
        FourCC format { get; }
    }

    /// <summary>One raw event: its type, its state format and its bytes after the header.</summary>
    public struct InputEventPtr
    {
        internal readonly FourCC stateFormat;
        internal readonly byte[] payload;
        readonly FourCC eventType;

        internal InputEventPtr(FourCC type, FourCC stateFormat, byte[] payload)
        {
            eventType = type;
            this.stateFormat = stateFormat;
            this.payload = payload;
        }

        public FourCC type => eventType;
        public uint sizeInBytes => (uint)(StateEvent.HeaderSize + (payload?.Length ?? 0));
    }

    public static class StateEvent
    {
        internal const int HeaderSize = 24;

        public static readonly FourCC Type = new FourCC('S', 'T', 'A', 'T');

        public static int GetEventSizeWithPayload<TState>() where TState : struct => HeaderSize + Marshal.SizeOf<TState>();

        /// <summary>The event's report read as TState; a report of another format throws.</summary>
        public static TState GetState<TState>(InputEventPtr eventPtr) where TState : struct, IInputStateTypeInfo
        {
            if (eventPtr.type != Type) throw new InvalidOperationException("Not a state event");
            if (eventPtr.stateFormat != default(TState).format)
                throw new InvalidOperationException("State format " + eventPtr.stateFormat + " is not " + default(TState).format);
            // A report shorter than the struct leaves the rest zero.
            var bytes = new byte[Marshal.SizeOf<TState>()];
            Array.Copy(eventPtr.payload, bytes, Math.Min(bytes.Length, eventPtr.payload.Length));
            return MemoryMarshal.Read<TState>(bytes);
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>Four characters naming a format or an event type.</summary>
    public struct FourCC : IEquatable<FourCC>
    {
        readonly int code;

        public FourCC(char a, char b = ' ', char c = ' ', char d = ' ') => code = (a << 24) | (b << 16) | (c << 8) | d;

        public bool Equals(FourCC other) => code == other.code;
        public override bool Equals(object obj) => obj is FourCC other && Equals(other);
        public override int GetHashCode() => code;
        public static bool operator ==(FourCC a, FourCC b) => a.code == b.code;
        public static bool operator !=(FourCC a, FourCC b) => a.code != b.code;

        public override string ToString() =>
            new string(new[] { (char)(code >> 24), (char)((code >> 16) & 0xFF), (char)((code >> 8) & 0xFF), (char)(code & 0xFF) });
    }
}
