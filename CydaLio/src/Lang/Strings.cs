namespace CydaLio.Lang;

/// <summary>Chuỗi giao diện theo khóa (tiếng Việt). Khóa chưa có thì trả lại chính khóa.</summary>
public static class Strings
{
    private static readonly Dictionary<string, string> Vi = new(StringComparer.Ordinal)
    {
        ["stress.metric.temp"] = "Nhiệt độ CPU",
        ["stress.metric.power"] = "Công suất CPU",
        ["stress.metric.hardwareThrottle"] = "Giảm xung phần cứng",
    };

    public static string T(string key) => Vi.TryGetValue(key, out var text) ? text : key;
}
