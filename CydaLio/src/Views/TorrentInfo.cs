using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace CydaLio.Views;

/// <summary>Một file trong torrent: đường dẫn tương đối (bắt đầu bằng tên torrent khi nhiều file), vị trí trong dòng byte nối liền.</summary>
internal sealed class TorrentFile
{
    public string RelPath = "";
    public long Length;
    public long Offset;
}

/// <summary>Từ điển info của torrent (từ file .torrent hoặc lấy từ peer cho link magnet).</summary>
internal sealed class TorrentInfo
{
    public string Name = "";
    public int PieceLength;
    public int PieceCount;
    /// <summary>SHA-1 của từng mảnh, 20 byte một mảnh.</summary>
    public byte[] Pieces = Array.Empty<byte>();
    public long Total;
    public List<TorrentFile> Files = new();
    /// <summary>announce + announce-list của file .torrent (rỗng khi dựng từ info của magnet).</summary>
    public List<string> Trackers = new();
    /// <summary>Info-hash: SHA-1 của từ điển info nguyên văn.</summary>
    public byte[] Hash = Array.Empty<byte>();

    /// <summary>Đọc file .torrent: trackers và từ điển info (giữ nguyên byte để tính info-hash).</summary>
    public static TorrentInfo Parse(byte[] torrent)
    {
        if (torrent.Length == 0 || torrent[0] != 'd') throw new InvalidDataException("File torrent hỏng.");
        byte[]? raw = null;
        var trackers = new List<string>();
        int p = 1;
        while (p < torrent.Length && torrent[p] != 'e')
        {
            string k = TorrentBytes.Text(TorrentBytes.Read(torrent, ref p));
            int s = p;
            var v = TorrentBytes.Read(torrent, ref p);
            if (k == "info") raw = torrent.AsSpan(s, p - s).ToArray();
            else if (k == "announce") trackers.Add(TorrentBytes.Text(v));
            else if (k == "announce-list" && v is List<object> tiers)
                foreach (var t in tiers.OfType<List<object>>())
                    foreach (var u in t) trackers.Add(TorrentBytes.Text(u));
        }
        if (raw == null) throw new InvalidDataException("File torrent không có phần info.");
        var info = FromInfo(raw);
        info.Trackers = trackers.Where(t => t != "").Distinct().ToList();
        return info;
    }

    /// <summary>Dựng từ từ điển info nguyên văn (file .torrent, hoặc metadata lấy từ peer).</summary>
    public static TorrentInfo FromInfo(byte[] raw)
    {
        var d = TorrentBytes.Dict(raw);
        var ti = new TorrentInfo
        {
            Hash = SHA1.HashData(raw),
            Name = DlEngine.CleanName(TorrentBytes.Text(d.GetValueOrDefault("name"))),
            PieceLength = (int)TorrentBytes.Num(d.GetValueOrDefault("piece length")),
            Pieces = d.GetValueOrDefault("pieces") as byte[] ?? Array.Empty<byte>(),
        };
        if (d.GetValueOrDefault("files") is List<object> files)
        {
            foreach (var f in files.OfType<Dictionary<string, object>>())
            {
                // Each path element is cleaned on its own, so "..", "a/b" or "C:" can't leave the
                // torrent's folder; TorrentJob.PathInRoot checks the joined path once more.
                var parts = (f.GetValueOrDefault("path") as List<object> ?? new()).Select(x => DlEngine.CleanName(TorrentBytes.Text(x)));
                long len = TorrentBytes.Num(f.GetValueOrDefault("length"));
                ti.Files.Add(new TorrentFile { RelPath = Path.Combine(parts.Prepend(ti.Name).ToArray()), Length = len, Offset = ti.Total });
                ti.Total += len;
            }
        }
        else
        {
            ti.Total = TorrentBytes.Num(d.GetValueOrDefault("length"));
            ti.Files.Add(new TorrentFile { RelPath = ti.Name, Length = ti.Total });
        }
        if (ti.PieceLength <= 0 || ti.Total <= 0 || ti.Files.Any(f => f.Length < 0)) throw new InvalidDataException("File torrent hỏng.");
        ti.PieceCount = (int)((ti.Total + ti.PieceLength - 1) / ti.PieceLength);
        // One 20-byte digest per piece, or HashOk would read past the end.
        if (ti.Pieces.Length != ti.PieceCount * 20) throw new InvalidDataException("File torrent hỏng (số mã SHA-1 không khớp số mảnh).");
        return ti;
    }
}
