// Stand-in for Windows' tzutil.exe: "/s <id>" or "/s <id>_dstoff" sets the zone the way
// Windows keeps it, as TimeZoneKeyName and DynamicDaylightTimeDisabled in the registry.
// Exits 0 on success, 1 for an unknown id or bad arguments, 5 when the write is refused.
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

static class Tzutil
{
    [DllImport("libc")] static extern void _exit(int status);

    static int Main(string[] args)
    {
        if (args.Length != 2 || args[0] != "/s") { Console.Error.WriteLine("usage: tzutil /s \"<id>[_dstoff]\""); return 1; }
        bool dstOff = args[1].EndsWith("_dstoff", StringComparison.Ordinal);
        string id = dstOff ? args[1].Substring(0, args[1].Length - "_dstoff".Length) : args[1];
        try { TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (Exception) { Console.Error.WriteLine("unknown time zone id: " + id); return 1; }
        try
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\TimeZoneInformation"))
            {
                key.SetValue("TimeZoneKeyName", id);
                key.SetValue("DynamicDaylightTimeDisabled", dstOff ? 1 : 0, RegistryValueKind.DWord);
                key.Flush();
            }
            return 0;
        }
        // A refused write stays pending in Mono's registry, which would retry it at exit and
        // crash, so the process leaves at once.
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); _exit(5); return 5; }
    }
}
