using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using CydaLio.Core;

namespace CydaLio.Views;

/// <summary>Các tinh chỉnh Windows thường dùng: mỗi mục là một công tắc đọc trạng thái hiện tại và ghi lại vào registry.</summary>
public sealed class TweaksView : UserControl
{
    private const string Advanced = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    private const string Power = @"SYSTEM\CurrentControlSet\Control\Session Manager\Power";
    /// <summary>An empty InprocServer32 under this CLSID makes Windows 11 Explorer fall back to the old context menu.</summary>
    private const string ClassicMenu = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}";
    private const string Refresh = "Bấm F5 trong cửa sổ Explorer đang mở để thấy thay đổi.";
    private const string NeedExplorer = "Khởi động lại Explorer (hoặc đăng xuất rồi đăng nhập lại) để thấy thay đổi.";

    /// <summary>
    /// Read returns the state Windows holds now and Write applies a new one. Admin makes the write
    /// wait on AdminCheck. After is appended to the status only when the write succeeds.
    /// </summary>
    private sealed record Tweak(string Title, string Hint, Func<bool> Read, Action<bool> Write, bool Admin, string After);

    private readonly TextBlock _status = ToolUi.Text();

    public TweaksView()
    {
        var list = new List<Tweak>
        {
            new("Hiện đuôi file", "Hiện phần mở rộng như .exe, .pdf, .docx trong Explorer.",
                () => Get(RegistryHive.CurrentUser, Advanced, "HideFileExt") == 0,
                on => Set(RegistryHive.CurrentUser, Advanced, "HideFileExt", on ? 0 : 1), false,
                Refresh),
            new("Hiện file và thư mục ẩn", "Explorer hiện cả các file, thư mục có thuộc tính ẩn.",
                () => Get(RegistryHive.CurrentUser, Advanced, "Hidden") == 1,
                on => Set(RegistryHive.CurrentUser, Advanced, "Hidden", on ? 1 : 2), false,
                Refresh),
            new("Khởi động nhanh (Fast Startup)", "Tắt máy kiểu ngủ đông một phần để mở máy nhanh hơn. Nên tắt khi cài song song hệ điều hành khác hoặc gặp lỗi driver sau khi tắt máy.",
                () => Get(RegistryHive.LocalMachine, Power, "HiberbootEnabled") == 1,
                on => Set(RegistryHive.LocalMachine, Power, "HiberbootEnabled", on ? 1 : 0), true,
                "Có hiệu lực từ lần tắt máy tới."),
        };
        // The classic menu switch only means something on Windows 11 (build 22000 and later).
        if (Environment.OSVersion.Version.Build >= 22000)
            list.Add(new("Menu chuột phải kiểu cũ", "Dùng lại menu chuột phải đầy đủ như Windows 10, không phải bấm \"Show more options\".",
                () => { using var k = ToolReg.Open(ClassicMenu + @"\InprocServer32", false, RegistryHive.CurrentUser); return k != null; },
                SetClassicMenu, false, NeedExplorer));

        var panel = new List<UIElement> { ToolUi.Title("Tinh chỉnh Windows"), ToolUi.Hint("Bật / tắt từng mục; trạng thái được đọc lại từ Windows sau mỗi lần đổi.") };
        foreach (var t in list) panel.Add(Row(t));
        panel.Add(_status);
        Content = ToolUi.Page(ToolUi.Card(panel.ToArray()));
    }

    private FrameworkElement Row(Tweak t)
    {
        // A failed read shows as off rather than stopping the view from building.
        var sw = new Wpf.Ui.Controls.ToggleSwitch { VerticalAlignment = VerticalAlignment.Center, IsChecked = Read(t) };
        sw.Click += (_, _) =>
        {
            var want = sw.IsChecked == true;
            if (t.Admin && !AdminCheck.Require(t.Title))
            {
                // The switch has already flipped when Click fires, so !want is the state it showed
                // before.
                sw.IsChecked = !want;
                return;
            }
            try
            {
                t.Write(want);
                _status.Text = $"{t.Title}: đã {(want ? "bật" : "tắt")}. {t.After}";
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex, "Tinh chỉnh: " + t.Title);
                _status.Text = $"{t.Title}: không ghi được ({ex.Message}).";
            }
            // The switch shows what Windows now holds, not what was asked for.
            sw.IsChecked = Read(t);
        };

        var g = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel();
        var title = ToolUi.Text(t.Title);
        title.FontWeight = FontWeights.SemiBold;
        text.Children.Add(title);
        text.Children.Add(ToolUi.Hint(t.Hint));
        g.Children.Add(text);
        Grid.SetColumn(sw, 1);
        g.Children.Add(sw);
        return g;
    }

    private static bool Read(Tweak t)
    {
        // Read errors are logged and treated as off, never thrown to the UI.
        try { return t.Read(); }
        catch (Exception ex) { CrashLog.Write(ex, "Đọc tinh chỉnh: " + t.Title); return false; }
    }

    /// <summary>-1 when the value is missing, so a missing value never matches an "on" number.</summary>
    private static int Get(RegistryHive hive, string path, string name)
    {
        using var k = ToolReg.Open(path, false, hive);
        // Only a DWORD value comes back as int; a value of any other type also reads as -1.
        return k?.GetValue(name) is int v ? v : -1;
    }

    private static void Set(RegistryHive hive, string path, string name, int value)
    {
        // Create is used rather than Open so the first write also works where the key does not
        // exist yet.
        using var k = ToolReg.Create(path, hive);
        k.SetValue(name, value, RegistryValueKind.DWord);
    }

    private static void SetClassicMenu(bool on)
    {
        if (on)
        {
            using var k = ToolReg.Create(ClassicMenu + @"\InprocServer32", RegistryHive.CurrentUser);
            // The value is left empty; an empty InprocServer32 is the switch itself.
            k.SetValue("", "", RegistryValueKind.String);
        }
        else
        {
            // 64-bit view: HKCU\Software\Classes\CLSID is one of the keys WOW64 would redirect.
            using var b = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            // This removes the whole CLSID key. A missing key is not an error, so turning off an
            // option that is already off succeeds.
            b.DeleteSubKeyTree(ClassicMenu, throwOnMissingSubKey: false);
        }
    }
}
