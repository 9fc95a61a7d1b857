/*
 * Tracks when the user last used the mouse or keyboard by calling GetLastInputInfo and converting
 * its tick count into a UTC time. StartSampling feeds a fresh reading into the shared Input object
 * every 100 ms on the dispatcher. IdleClock measures idle time from that object's LastAt.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Meow.Core;

namespace Meow.App;

/// <summary>Most recent mouse or keyboard input, in UTC.</summary>
public static class Owner
{
    [StructLayout(LayoutKind.Sequential)]
    struct LASTINPUTINFO { public uint cbSize, dwTime; }

    [DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    static DispatcherTimer? sampler;

    /// <summary>
    /// Seeded with a reading when the class initialises, so it holds a time before sampling starts.
    /// </summary>
    public static readonly OwnerInput Input = new(LastInputUtc());

    public static void StartSampling()
    {
        // Repeated calls keep the single existing timer.
        if (sampler != null) return;
        // Background priority lets UI work run ahead of each sample; the timer ticks on the
        // dispatcher of the thread that created it.
        sampler = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(100) };
        sampler.Tick += (_, _) => Input.Sample(LastInputUtc());
        sampler.Start();
    }

    /// <summary>Last mouse or keyboard input for the current user.</summary>
    public static DateTime LastInputUtc()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        // A failed call returns DateTime.MinValue instead of throwing.
        if (!GetLastInputInfo(ref info)) return DateTime.MinValue;
        // For example, after rollover a TickCount of 5 with a dwTime of 4294967291 still gives 10
        // ms.
        uint idleMs = (uint)Environment.TickCount - info.dwTime;   // uint wraparound handles TickCount rollover
        return DateTime.UtcNow - TimeSpan.FromMilliseconds(idleMs);
    }
}

/// <summary>Idle time since the owner's last input.</summary>
public sealed class IdleClock : IIdleClock
{
    public TimeSpan IdleFor => DateTime.UtcNow - Owner.Input.LastAt;
}
