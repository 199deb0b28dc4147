using System.Globalization;
using System.Text;

namespace CydaLio.Views;

/// <summary>Encoding theo mã trang OEM của hệ thống (cp437/1258/850…).</summary>
internal static class OemEncoding
{
    public static Encoding Get()
    {
        // GetEncoding throws for code pages it cannot provide; then fall back to the default.
        try { return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
        catch { return Encoding.Default; }
    }
}
