// Stand-in for the Android platform: Android.OS (bundle, build version, power, clock, process) as 003 calls it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Android.App;

namespace Android.OS
{
    public sealed class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public IReadOnlyDictionary<string, string> Strings => strings;

        public void PutString(string key, string value) => strings[key] = value;
    }

    public enum BuildVersionCodes { M = 23, O = 26, P = 28, Q = 29, S = 31, Tiramisu = 33, UpsideDownCake = 34 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>The API level the host runs (AndroidHost.SdkInt).</summary>
            public static BuildVersionCodes SdkInt => AndroidHost.SdkInt;

            public static string SecurityPatch { get; set; } = "2024-01-01";
        }
    }

    [Flags]
    public enum WakeLockFlags { Partial = 1, Full = 26, AcquireCausesWakeup = 268435456, OnAfterRelease = 536870912 }

    public class PowerManager : Java.Lang.Object
    {
        public const string ActionDeviceIdleModeChanged = "android.os.action.DEVICE_IDLE_MODE_CHANGED";
        public const string ActionPowerSaveModeChanged = "android.os.action.POWER_SAVE_MODE_CHANGED";

        readonly List<WakeLock> held = new List<WakeLock>();

        public bool IsDeviceIdleMode { get; set; }
        public bool IsScreenOn { get; set; } = true;
        public IReadOnlyList<WakeLock> HeldWakeLocks { get { lock (held) return held.ToArray(); } }

        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag) => new WakeLock(this, levelAndFlags, tag);

        public sealed class WakeLock : Java.Lang.Object
        {
            readonly PowerManager owner;
            bool referenceCounted = true;
            int count;

            internal WakeLock(PowerManager owner, WakeLockFlags flags, string tag)
            {
                this.owner = owner; Flags = flags; Tag = tag;
            }

            public WakeLockFlags Flags { get; }
            public string Tag { get; }
            public bool IsHeld => count > 0;

            public void SetReferenceCounted(bool value) => referenceCounted = value;

            public void Acquire()
            {
                count = referenceCounted ? count + 1 : 1;
                if (Flags.HasFlag(WakeLockFlags.AcquireCausesWakeup)) owner.IsScreenOn = true;
                lock (owner.held) if (!owner.held.Contains(this)) owner.held.Add(this);
            }

            public void Release()
            {
                // This throws whenever the count is zero, even for a lock that is not reference
                // counted; Android throws "under-locked" only for a reference-counted lock.
                if (count == 0)
                    throw new Java.Lang.Exception("WakeLock under-locked " + Tag);
                count = referenceCounted ? count - 1 : 0;
                if (count == 0) lock (owner.held) owner.held.Remove(this);
            }
        }
    }

    public static class SystemClock
    {
        /// <summary>Milliseconds since boot (this machine's uptime).</summary>
        public static long ElapsedRealtime() => Environment.TickCount64;
    }

    public static class Debug
    {
        /// <summary>
        /// All three values come from the .NET garbage-collected heap, not from the native
        /// allocator that Android's Debug reports.
        /// </summary>
        public static long NativeHeapAllocatedSize => GC.GetTotalMemory(false);
        public static long NativeHeapSize => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long NativeHeapFreeSize => Math.Max(0, NativeHeapSize - NativeHeapAllocatedSize);
    }

    public sealed class UserHandle : Java.Lang.Object
    {
        internal UserHandle(int id) { Id = id; }

        internal int Id { get; }
    }

    public static class Process
    {
        static readonly UserHandle owner = new UserHandle(0);

        public static UserHandle MyUserHandle() => owner;
    }

    public class UserManager : Java.Lang.Object
    {
        public long GetSerialNumberForUser(UserHandle user) => user.Id;
    }

    public class RemoteException : Java.Lang.Exception
    {
        public RemoteException(string message) : base(message) { }
    }
}
