// Stand-in for LibreHardwareMonitor.PawnIo from LibreHardwareMonitorLib, which the registry doesn't
// serve: reads the PawnIO driver's uninstall entry from the registry each time it is asked.
using Microsoft.Win32;

namespace LibreHardwareMonitor.PawnIo;

public static class PawnIo
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PawnIO";

    public static bool IsInstalled => Version != null;

    public static Version? Version
    {
        get
        {
            using var key = Registry.LocalMachine.OpenSubKey(UninstallKey);
            return key?.GetValue("DisplayVersion") is string s && System.Version.TryParse(s, out var v) ? v : null;
        }
    }
}
