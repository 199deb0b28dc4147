using System.Text.Json;

namespace CydaLio.Core;

/// <summary>
/// Đọc JSON thành cây đối tượng thuần: object → Dictionary&lt;string, object&gt;, mảng → List&lt;object&gt;,
/// số → long hoặc double, chuỗi, bool, null.
/// </summary>
public static class JsonLite
{
    /// <summary>Null nếu JSON lỗi hoặc gốc không phải object.</summary>
    public static Dictionary<string, object>? ParseDict(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                ? (Dictionary<string, object>)Convert(doc.RootElement)!
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static object? Convert(JsonElement e) => e.ValueKind switch
    {
        // A repeated key keeps its last value.
        JsonValueKind.Object => e.EnumerateObject().Aggregate(new Dictionary<string, object>(),
            (d, p) => { d[p.Name] = Convert(p.Value)!; return d; }),
        JsonValueKind.Array => e.EnumerateArray().Select(Convert).ToList(),
        JsonValueKind.String => e.GetString(),
        // Whole numbers that fit are long; fractions, exponents and huge values are double.
        JsonValueKind.Number => e.TryGetInt64(out long l) ? (object)l : e.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };
}
