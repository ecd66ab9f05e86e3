/*
 * Declares the Windows native calls for sleeping and for reading and raising system timer
 * resolution; Delay.Configure pairs each begin or set request with a matching end or release of
 * its previous value.
 */
using System.Runtime.InteropServices;

namespace System.Threading
{
    internal static class NativeMethods
    {
        private const string NTDLL = "ntdll.dll";
        private const string KERNEL = "kernel32.dll";
        internal const string windowsMultimediaAPIString = "winmm.dll";

        /// <summary>
        /// Resolutions are in 100-nanosecond units; passing true requests the given resolution and
        /// false withdraws an earlier request.
        /// </summary>
        [DllImport(NTDLL, SetLastError = false, ExactSpelling = true)]
        internal static extern void NtSetTimerResolution(int desiredResolution, bool setResolution, out int currentres);

        [DllImport(NTDLL, SetLastError = false, ExactSpelling = true)]
        internal static extern void NtQueryTimerResolution(out int minimumResolution, out int maximumResolution, out int currentResolution);

        [DllImport(KERNEL, SetLastError = false, ExactSpelling = true)]
        internal static extern void Sleep([In] uint dwMilliseconds);

        /// <summary>
        /// The size argument must match TimerCapabilities, whose two uint fields total eight bytes.
        /// </summary>
        [DllImport(windowsMultimediaAPIString, EntryPoint = "timeGetDevCaps")]
        internal static extern int timeGetDevCaps(ref TimerCapabilities caps, int sizeOfTimerCaps);  // Query device driver for timer capabilities

        /// <summary>
        /// Each timeBeginPeriod call needs a later timeEndPeriod with the same period value.
        /// </summary>
        [DllImport(windowsMultimediaAPIString, EntryPoint = "timeBeginPeriod")]
        internal static extern int timeBeginPeriod(uint uPeriod);    // Request number of milliseconds timer event

        [DllImport(windowsMultimediaAPIString, EntryPoint = "timeEndPeriod")]
        internal static extern int timeEndPeriod(uint uPeriod);      // Clear request for timer event
    }
}
