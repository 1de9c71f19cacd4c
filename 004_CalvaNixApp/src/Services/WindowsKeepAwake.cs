using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;

using Microsoft.Extensions.Logging;

namespace CalvaNix.App.Services;

/// <summary>
/// Asks Windows, through a power request, to keep the machine awake while a hold is taken, so
/// a long backup is not cut off by sleep. System-required only: the
/// screen may switch off, the machine may not doze. Counted, so overlapping holds compose. No-op off
/// Windows, and when the request cannot be made (the failure is logged, the backup continues)
/// </summary>
public sealed class WindowsKeepAwake(ILogger<WindowsKeepAwake> logger) : IKeepAwake, IDisposable
{
    private IntPtr _request;
    private int _holds;
    private readonly object _gate = new();

    public bool IsHeld { get { lock (_gate) return _holds > 0; } }

    public IDisposable Hold(string reason)
    {
        lock (_gate)
        {
            // Only the first hold makes the power request; later holds just count, so overlapping
            // backups share one request.
            _holds += 1;
            if (_holds == 1) Acquire(reason);
        }

        return new Release(this);
    }

    private void Acquire(string reason)
    {
        // Off Windows the count still moves, but no request is ever made.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            _request = CreateRequest(reason);
            // Both zero and -1 are treated as an invalid handle; storing zero makes ReleaseHold and
            // Dispose skip the release.
            if (_request == IntPtr.Zero || _request == new IntPtr(-1)) { _request = IntPtr.Zero; logger.LogWarning("Could not create the power request; the PC may sleep during the backup"); return; }
            // A refused set keeps the handle, so it is still cleared and closed when the last hold
            // goes.
            if (!NativeMethods.PowerSetRequest(_request, NativeMethods.PowerRequestSystemRequired))
            {
                logger.LogWarning("PowerSetRequest refused; the PC may sleep during the backup");
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            logger.LogWarning(ex, "Power requests are not available here");
            _request = IntPtr.Zero;
        }
    }

    private void ReleaseHold()
    {
        lock (_gate)
        {
            // Clamped at zero so a ReleaseHold after Dispose reset the count cannot drive it negative.
            _holds = Math.Max(0, _holds - 1);
            // The request is cleared only when the last hold goes and one was actually created.
            if (_holds == 0 && _request != IntPtr.Zero && OperatingSystem.IsWindows()) ReleaseRequest();
        }
    }

    [SupportedOSPlatform("windows")]
    private static IntPtr CreateRequest(string reason)
    {
        // The reason string is shown by Windows when power requests are listed, so it should say
        // what is running.
        var context = new NativeMethods.REASON_CONTEXT
        {
            Version = NativeMethods.POWER_REQUEST_CONTEXT_VERSION,
            Flags = NativeMethods.POWER_REQUEST_CONTEXT_SIMPLE_STRING,
            SimpleReasonString = reason,
        };
        return NativeMethods.PowerCreateRequest(ref context);
    }

    [SupportedOSPlatform("windows")]
    private void ReleaseRequest()
    {
        NativeMethods.PowerClearRequest(_request, NativeMethods.PowerRequestSystemRequired);
        // The handle has to be closed as well as cleared, or each acquire would leak a kernel
        // handle.
        NativeMethods.CloseHandle(_request);
        _request = IntPtr.Zero;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Drops every hold at once; Release objects given out earlier then only reach the
            // clamp in ReleaseHold.
            _holds = 0;
            if (_request != IntPtr.Zero && OperatingSystem.IsWindows()) ReleaseRequest();
        }
    }

    private sealed class Release(WindowsKeepAwake owner) : IDisposable
    {
        private WindowsKeepAwake? _owner = owner;
        /// <summary>
        /// Exchange makes a second Dispose of the same hold a no-op, so one hold can never be
        /// released twice.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.ReleaseHold();
    }

    private static class NativeMethods
    {
        /// <summary>
        /// A zero version and the simple-string flag say the context carries only
        /// SimpleReasonString.
        /// </summary>
        public const uint POWER_REQUEST_CONTEXT_VERSION = 0;
        public const int POWER_REQUEST_CONTEXT_SIMPLE_STRING = 0x1;
        public const int PowerRequestSystemRequired = 1;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr PowerCreateRequest(ref REASON_CONTEXT context);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool PowerSetRequest(IntPtr request, int requestType);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool PowerClearRequest(IntPtr request, int requestType);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct REASON_CONTEXT
        {
            public uint Version;
            public uint Flags;
            [MarshalAs(UnmanagedType.LPWStr)] public string SimpleReasonString;
        }
    }
}

/// <summary>No-op keep-awake for tests, and for operating systems other than Windows</summary>
public sealed class NullKeepAwake : IKeepAwake
{
    private int _holds;
    public bool IsHeld => Volatile.Read(ref _holds) > 0;
    public IDisposable Hold(string reason)
    {
        Interlocked.Increment(ref _holds);
        return new Release(this);
    }

    private sealed class Release(NullKeepAwake owner) : IDisposable
    {
        private NullKeepAwake? _owner = owner;
        public void Dispose()
        {
            // Same once-only release as the Windows version, done lock-free since there is no
            // request to guard.
            if (Interlocked.Exchange(ref _owner, null) is { } o) Interlocked.Decrement(ref o._holds);
        }
    }
}
