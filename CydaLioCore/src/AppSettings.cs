using System.Text;
using Microsoft.Win32;

namespace CydaLio.Core;

/// <summary>
/// Cài đặt của CydaLio: lưu trong registry HKCU\Software\CydaLio; chạy dạng Portable thì chỉ
/// lưu trong CydaLio_Data\settings.ini cạnh file .exe (không đụng registry của máy đang dùng).
/// </summary>
public static class AppSettings
{
    private const string KeyPath = @"Software\CydaLio";
    private const string IniName = "settings.ini";
    private static readonly object _lock = new();
    // Nội dung settings.ini, đọc một lần rồi giữ trong bộ nhớ (chỉ dùng khi Portable).
    private static Dictionary<string, string>? _ini;

    private static string IniPath => Path.Combine(Portable.DataDir, IniName);

    public static string? GetString(string name)
    {
        lock (_lock)
        {
            if (Portable.IsOn) return Ini().GetValueOrDefault(name);
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath);
                return key?.GetValue(name) switch
                {
                    string s => s,
                    string[] list => string.Join("\n", list),
                    null => null,
                    var other => other.ToString(),
                };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                return null;
            }
        }
    }

    public static void SetString(string name, string value)
    {
        lock (_lock)
        {
            if (Portable.IsOn)
            {
                Ini()[name] = value;
                SaveIni(Ini());
                return;
            }
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath);
            key.SetValue(name, value, RegistryValueKind.String);
        }
    }

    /// <summary>Danh sách đã lưu (bản sao mới, bên gọi thêm bớt rồi lưu lại bằng SetList).</summary>
    public static List<string> GetList(string name)
    {
        lock (_lock)
        {
            if (Portable.IsOn)
            {
                string? text = Ini().GetValueOrDefault(name);
                return string.IsNullOrEmpty(text) ? new() : text.Split('\n').ToList();
            }
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath);
                return key?.GetValue(name) switch
                {
                    string[] list => list.ToList(),
                    string s when s.Length > 0 => new() { s },
                    _ => new(),
                };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                return new();
            }
        }
    }

    public static void SetList(string name, IEnumerable<string> values)
    {
        lock (_lock)
        {
            string[] list = values.ToArray();
            if (Portable.IsOn)
            {
                // In the ini file a list is one value with its items on separate (escaped) lines.
                Ini()[name] = string.Join("\n", list);
                SaveIni(Ini());
                return;
            }
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath);
            key.SetValue(name, list, RegistryValueKind.MultiString);
        }
    }

    /// <summary>
    /// Chép cài đặt đang có trong registry sang settings.ini trước khi bật chế độ Portable.
    /// Các tên trong <paramref name="names"/> gắn với máy này nên không chép.
    /// </summary>
    public static void CopyRegistryToPortable(string[] names)
    {
        lock (_lock)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Values already in the ini file (an earlier portable run) are kept unless the registry
            // has a newer one under the same name.
            if (File.Exists(IniPath)) foreach (var kv in ReadIni()) values[kv.Key] = kv.Value;
            using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                if (key != null)
                    foreach (string name in key.GetValueNames())
                    {
                        if (name.Length == 0 || names.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                        values[name] = key.GetValue(name) switch
                        {
                            string[] list => string.Join("\n", list),
                            var v => v?.ToString() ?? "",
                        };
                    }
            }
            SaveIni(values);
            _ini = null;
        }
    }

    private static Dictionary<string, string> Ini() => _ini ??= ReadIni();

    private static Dictionary<string, string> ReadIni()
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (string line in File.ReadAllLines(IniPath, Encoding.UTF8))
            {
                int eq = line.IndexOf('=');
                // Section headers, comments and lines without "=" are skipped.
                if (eq <= 0 || line.StartsWith(';') || line.StartsWith('[')) continue;
                d[line[..eq].Trim()] = Unescape(line[(eq + 1)..]);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return d;
    }

    private static void SaveIni(Dictionary<string, string> values)
    {
        var sb = new StringBuilder("[CydaLio]\r\n");
        foreach (var kv in values) sb.Append(kv.Key).Append('=').Append(Escape(kv.Value)).Append("\r\n");
        // Written to a temp file and renamed over, so a pulled USB stick never leaves half a file.
        string tmp = IniPath + ".tmp";
        File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
        File.Move(tmp, IniPath, true);
    }

    // Một giá trị nằm trên đúng một dòng: \ và xuống dòng được viết lại thành \\, \n, \r.
    internal static string Escape(string s) =>
        s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");

    internal static string Unescape(string s)
    {
        if (!s.Contains('\\')) return s;
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
            char c = s[++i];
            sb.Append(c switch { 'n' => '\n', 'r' => '\r', _ => c });
        }
        return sb.ToString();
    }
}
