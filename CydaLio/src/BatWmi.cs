using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;

internal static class BatWmi
{
    /// <summary>
    /// Returns only the first match. An empty result gives null, and so does any WMI, COM or access
    /// failure.
    /// </summary>
    public static ManagementObject? First(string ns, string wql)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(new ManagementScope(ns), new ObjectQuery(wql));
            foreach (ManagementBaseObject o in searcher.Get())
            {
                return (ManagementObject)o;
            }
        }
        catch (Exception ex) when (ex is ManagementException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
        {
        }

        return null;
    }

    /// <summary>
    /// On failure it returns whatever was collected before the error, which may be an empty list.
    /// It never returns null.
    /// </summary>
    public static List<ManagementObject> Query(string ns, string wql)
    {
        var list = new List<ManagementObject>();
        try
        {
            using var searcher = new ManagementObjectSearcher(new ManagementScope(ns), new ObjectQuery(wql));
            foreach (ManagementObject o in searcher.Get())
            {
                list.Add(o);
            }
        }
        catch (Exception ex) when (ex is ManagementException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
        {
        }

        return list;
    }

    public static string S(ManagementBaseObject? o, string p)
    {
        try
        {
            return o?[p]?.ToString() ?? "";
        }
        catch (ManagementException)
        {
            return "";
        }
    }

    /// <summary>
    /// A missing or null property gives 0, and so does a value that cannot convert to a number.
    /// </summary>
    public static double D(ManagementBaseObject? o, string p)
    {
        try
        {
            object? v = o?[p];
            return v == null ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is ManagementException or FormatException or InvalidCastException or OverflowException)
        {
            return 0;
        }
    }
}
