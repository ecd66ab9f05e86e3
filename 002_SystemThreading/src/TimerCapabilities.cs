/*
 * Receives the timer period range in milliseconds; its two uint fields total eight bytes.
 */
namespace System.Threading
{
    internal struct TimerCapabilities
    {
        public uint PeriodMinimum;
        public uint PeriodMaximum;
    }
}
