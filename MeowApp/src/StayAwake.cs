/*
 * Holds a Windows power request that keeps both the system and the display awake while held. The
 * request handle is created on the first Hold(true) and reused after that. Hold(false) clears both
 * request types, and Dispose clears them and closes the handle. Hold reports failures as the
 * system's error text instead of throwing.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Meow.App;

/// <summary>Keeps the PC awake for an hour+ upload. A power request is a lease, not a mode, so a crash or kill releases it by itself.</summary>
public sealed class StayAwake : IDisposable
{
    /// <summary>
    /// These values are passed to the API by number, so the order must stay display first, then
    /// system.
    /// </summary>
    enum RequestType { DisplayRequired, SystemRequired }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ReasonContext { public uint Version, Flags; [MarshalAs(UnmanagedType.LPWStr)] public string Reason; }

    [DllImport("kernel32.dll", SetLastError = true)] static extern SafeFileHandle PowerCreateRequest(ref ReasonContext context);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool PowerSetRequest(SafeFileHandle request, RequestType type);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool PowerClearRequest(SafeFileHandle request, RequestType type);

    public bool IsHeld { get; private set; }
    string reason;            // shows in powercfg /requests, so a stale hold explains itself
    SafeFileHandle? request;  // created on the first hold, not at launch

    public StayAwake(string reason) => this.reason = reason;

    /// <summary>Returns null, or the error when the system refused.</summary>
    public string? Hold(bool on)
    {
        // Calling with the current state does nothing, which also means a handle always exists
        // whenever the clearing branch runs.
        if (on == IsHeld) return null;
        if (!on)
        {
            PowerClearRequest(request!, RequestType.DisplayRequired);
            PowerClearRequest(request!, RequestType.SystemRequired);
            IsHeld = false;
            return null;
        }
        if (request is null)
        {
            var context = new ReasonContext { Version = 0, Flags = 1, Reason = reason };  // POWER_REQUEST_CONTEXT_SIMPLE_STRING
            var handle = PowerCreateRequest(ref context);
            // A failed creation leaves request null, so the next Hold(true) tries again.
            if (handle.IsInvalid) return new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message;
            request = handle;
        }
        if (!PowerSetRequest(request, RequestType.SystemRequired))
            return new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message;
        // The system request is already set by this point; if the display request fails, the
        // system request is cleared so no partial hold remains and IsHeld stays false.
        if (!PowerSetRequest(request, RequestType.DisplayRequired))
        {
            string error = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message;
            PowerClearRequest(request, RequestType.SystemRequired);
            return error;
        }
        IsHeld = true;
        return null;
    }

    /// <summary>
    /// A second Dispose finds nothing held and no handle, so it does nothing.
    /// </summary>
    public void Dispose() { Hold(false); request?.Dispose(); request = null; }   // a dead holder clears itself anyway
}
