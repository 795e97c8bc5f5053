// Stand-in for .NET's Environment.TickCount64, which net48 lacks: milliseconds since the machine started, from the
// monotonic clock that every process shares.
using System.Diagnostics;

namespace TiktokVideoLab;

internal static class TickCount64Extension
{
    extension(Environment)
    {
        internal static long TickCount64 => (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
    }
}
