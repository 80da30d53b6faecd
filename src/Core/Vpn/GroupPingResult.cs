/*
 * Carries a key, a title, an optional delay in milliseconds and a remembered flag.
 */
using System.Timers;
using Microsoft.Win32;

namespace TordaNia.Core.Vpn
{
internal sealed class GroupPingResult
{
    public string Key { get; set; }
    public string Title { get; set; }
    public int? DelayMs { get; set; }
    public bool Remembered { get; set; }
}
}
