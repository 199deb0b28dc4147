using System.Management;

namespace CydaLio.Core
{
    /// <summary>WMI query helper via System.Management.</summary>
    internal static class Wmi
    {
        /// <summary>Execute a WQL query against the given namespace (root\cimv2 or other) and
        ///   return each row as a Key‑Value dictionary. On error / timeout / class not present, returns empty list.</summary>
        public static List<Dictionary<string, object?>> Query(string wql, string ns = @"root\cimv2", int timeoutSec = 10)
        {
            var list = new List<Dictionary<string, object?>>();
            try
            {
                var scope = new ManagementScope(ns);
                // Results are read once, forward only, and Timeout limits how long the query waits
                // for them.
                var opts = new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(timeoutSec), ReturnImmediately = false, Rewindable = false };
                using var q = new ManagementObjectSearcher(scope, new ObjectQuery(wql), opts);
                foreach (var o in q.Get())
                    using (o)
                    {
                        // Keys ignore case, so Str, Num and Bool find a property whatever casing
                        // the caller uses.
                        var d = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                        foreach (PropertyData p in o.Properties) d[p.Name] = p.Value;
                        list.Add(d);
                    }
            }
            catch (Exception ex) when (ex is ManagementException || ex is System.Runtime.InteropServices.COMException || ex is UnauthorizedAccessException || ex is TimeoutException) { }
            // Only WMI, COM, access and timeout errors are swallowed; rows read before such a
            // failure are still returned, so the list may be partial.
            return list;
        }

        /// <summary>First row of a query (null otherwise).</summary>
        public static Dictionary<string, object?>? First(string wql, string ns = @"root\cimv2") => Query(wql, ns).FirstOrDefault();

        /// <summary>String property from row, trimmed; empty if missing.</summary>
        public static string Str(this Dictionary<string, object?> d, string name)
            => d != null && d.TryGetValue(name, out var v) && v != null ? (v.ToString() ?? "").Trim() : "";

        /// <summary>Numeric property from row (-1 if missing or not convertible).</summary>
        public static long Num(this Dictionary<string, object?> d, string name)
        {
            if (d == null || !d.TryGetValue(name, out var v) || v == null) return -1;
            // Values that cannot convert, e.g. the string "abc" or an unsigned value above
            // long.MaxValue, yield -1.
            try { return Convert.ToInt64(v); } catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException) { return -1; }
        }

        /// <summary>Bool property from row, null if missing or not a bool.</summary>
        public static bool? Bool(this Dictionary<string, object?> d, string name)
            => d != null && d.TryGetValue(name, out var v) && v is bool b ? b : (bool?)null;
    }
}
