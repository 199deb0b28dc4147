using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CydaLio.Views;

/// <summary>Các quy tắc thuần của trang công cụ: đọc output netsh / bcdedit, dò phiên bản Windows.</summary>
internal static class ToolRules
{
    /// <summary>
    /// Profile names from "netsh wlan show profiles". The labels are translated with the Windows
    /// language, so only the layout is used: entries are "label : name" lines below a dashed
    /// underline. "&lt;None&gt;" lines have no colon and drop out; a name seen on two interfaces counts once.
    /// </summary>
    public static List<string> WlanProfiles(IEnumerable<string> lines)
    {
        var list = new List<string>();
        bool inList = false;
        foreach (var raw in lines)
        {
            var t = raw.Trim();
            if (t.StartsWith("---")) { inList = true; continue; }
            if (!inList) continue;
            var i = raw.IndexOf(" : ", StringComparison.Ordinal);
            if (i < 0) continue;
            var name = raw[(i + 3)..].Trim();
            if (name != "" && !list.Contains(name)) list.Add(name);
        }
        return list;
    }

    /// <summary>
    /// Windows product and feature version from the CurrentVersion values: DisplayVersion (20H2
    /// and later), else ReleaseId (which stays "2009" from 20H2 on). Builds from 22000 are Windows
    /// 11. Version is "" when neither value is there, and nothing can be locked.
    /// </summary>
    public static (string Product, string Version) WinRelease(string? displayVersion, string? releaseId, int build)
    {
        var version = !string.IsNullOrWhiteSpace(displayVersion) ? displayVersion.Trim()
                    : !string.IsNullOrWhiteSpace(releaseId) ? releaseId.Trim() : "";
        return (build >= 22000 ? "Windows 11" : "Windows 10", version);
    }

    /// <summary>Id {…} của mục mà "bcdedit /create" vừa tạo, null nếu output không có.</summary>
    public static string? BcdId(string output)
    {
        var m = Regex.Match(output, @"\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}");
        return m.Success ? m.Value : null;
    }
}
