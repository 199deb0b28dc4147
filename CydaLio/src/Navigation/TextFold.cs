#nullable enable
using System.Text;

namespace CydaLio.Navigation;

/// <summary>
/// Lowercases text and strips Vietnamese diacritics (đ becomes d) so that searches match
/// with or without accents.
/// </summary>
public static class TextFold
{
    public static string Fold(string? s)
    {
        // Null, empty and whitespace-only input all fold to "", so a blank query never needs a
        // null check.
        if (string.IsNullOrWhiteSpace(s)) return "";
        // đ is swapped before FormD because it is a separate letter, not d plus a combining mark,
        // and decomposition wouldn't split it. Lowercasing first means Đ is covered too. Example:
        // "Đĩa" becomes "dia".
        var d = s.Trim().ToLowerInvariant().Replace('đ', 'd').Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (var ch in d)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        return sb.ToString();
    }
}
