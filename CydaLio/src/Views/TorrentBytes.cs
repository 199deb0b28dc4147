using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CydaLio.Views;

/// <summary>Đọc bencode (file .torrent, trả lời tracker, tin nhắn mở rộng của peer) và so sánh mảng byte.</summary>
internal static class TorrentBytes
{
    /// <summary>True khi a[ao..ao+len) và b[bo..bo+len) giống nhau từng byte.</summary>
    public static bool EqRange(byte[] a, int ao, byte[] b, int bo, int len)
    {
        if (a == null || b == null || ao < 0 || bo < 0 || ao + len > a.Length || bo + len > b.Length) return false;
        return a.AsSpan(ao, len).SequenceEqual(b.AsSpan(bo, len));
    }

    /// <summary>
    /// Một giá trị bencode từ vị trí p, rồi p trỏ ngay sau nó: số → long, chuỗi → byte[], danh sách →
    /// List&lt;object&gt;, từ điển → Dictionary&lt;string, object&gt; (khóa đọc UTF-8).
    /// </summary>
    public static object Read(byte[] b, ref int p, int depth = 0)
    {
        if (p >= b.Length) throw new InvalidDataException("Bencode bị cắt cụt.");
        // Tracker and peer data nest lists a few levels deep; a deeper one would only exhaust the stack.
        if (depth > 64) throw new InvalidDataException("Bencode lồng quá sâu.");
        switch (b[p])
        {
            case (byte)'i':
            {
                int e = Array.IndexOf(b, (byte)'e', p);
                if (e < 0) throw new InvalidDataException("Bencode bị cắt cụt.");
                long v = long.Parse(Encoding.ASCII.GetString(b, p + 1, e - p - 1), System.Globalization.CultureInfo.InvariantCulture);
                p = e + 1;
                return v;
            }
            case (byte)'l':
            {
                var l = new List<object>();
                p++;
                while (Peek(b, p) != 'e') l.Add(Read(b, ref p, depth + 1));
                p++;
                return l;
            }
            case (byte)'d':
            {
                var d = new Dictionary<string, object>();
                p++;
                while (Peek(b, p) != 'e')
                {
                    string k = Encoding.UTF8.GetString(Str(b, ref p));
                    d[k] = Read(b, ref p, depth + 1);
                }
                p++;
                return d;
            }
            default: return Str(b, ref p);
        }
    }

    private static char Peek(byte[] b, int p) => p < b.Length ? (char)b[p] : throw new InvalidDataException("Bencode bị cắt cụt.");

    /// <summary>Chuỗi "dài:nội dung".</summary>
    private static byte[] Str(byte[] b, ref int p)
    {
        int c = Array.IndexOf(b, (byte)':', p);
        if (c < 0) throw new InvalidDataException("Bencode hỏng.");
        int n = int.Parse(Encoding.ASCII.GetString(b, p, c - p), System.Globalization.CultureInfo.InvariantCulture);
        if (n < 0 || c + 1 + n > b.Length) throw new InvalidDataException("Bencode bị cắt cụt.");
        p = c + 1 + n;
        return b.AsSpan(c + 1, n).ToArray();
    }

    /// <summary>Từ điển bencode từ đầu mảng (trả lời tracker, file .torrent).</summary>
    public static Dictionary<string, object> Dict(byte[] b)
    {
        int p = 0;
        return Read(b, ref p) as Dictionary<string, object> ?? throw new InvalidDataException("Không phải từ điển bencode.");
    }

    public static string Text(object? v) => v is byte[] s ? Encoding.UTF8.GetString(s) : "";
    public static long Num(object? v) => v is long n ? n : 0;
}
