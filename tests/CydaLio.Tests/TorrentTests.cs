using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using CydaLio.Views;
using Xunit;

namespace CydaLio.Tests;

/// <summary>TiDownload torrents: .torrent parsing, magnet links, a whole download from a loopback seeder and HTTP tracker.</summary>
public sealed class TorrentTests : IDisposable
{
    /// <summary>
    /// A fresh directory per test instance keeps parallel runs apart.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "cydalio-tor-" + Guid.NewGuid().ToString("N"));

    public TorrentTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        // Cleanup must not fail the test if a file is still held open.
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>Bencode: long, string, byte[], list, dictionary (keys sorted).</summary>
    private static byte[] B(object o)
    {
        var ms = new MemoryStream();
        void W(string s) => ms.Write(Encoding.UTF8.GetBytes(s));
        void Go(object v)
        {
            switch (v)
            {
                // Integers are written as i<digits>e. This is the same encoding whose SHA-1 the
                // tests compare as the info-hash.
                case long or int: W("i" + v + "e"); break;
                case string s: Go(Encoding.UTF8.GetBytes(s)); break;
                case byte[] b: W(b.Length + ":"); ms.Write(b); break;
                // Bencode requires dictionary keys in ordinal byte order. Any other order changes
                // the info-hash.
                case Dictionary<string, object> d: W("d"); foreach (var k in d.Keys.Order(StringComparer.Ordinal)) { Go(k); Go(d[k]); } W("e"); break;
                // string, byte[] and Dictionary are all IEnumerable, so this case must stay last.
                case System.Collections.IEnumerable l: W("l"); foreach (var x in l) Go(x); W("e"); break;
            }
        }
        Go(o);
        return ms.ToArray();
    }

    private static byte[] Digests(byte[] data, int pieceLen)
    {
        var r = new List<byte>();
        // The last piece is shorter, hence Math.Min. For example, 40000 bytes at 16384 give 3
        // digests, the last over 7232 bytes.
        for (int o = 0; o < data.Length; o += pieceLen) r.AddRange(SHA1.HashData(data.AsSpan(o, Math.Min(pieceLen, data.Length - o))));
        return r.ToArray();
    }

    private static Dictionary<string, object> MultiInfo(byte[] data, int pieceLen, params (string[] Path, int Len)[] files) => new()
    {
        ["name"] = "pack",
        ["piece length"] = pieceLen,
        ["pieces"] = Digests(data, pieceLen),
        ["files"] = files.Select(f => new Dictionary<string, object> { ["length"] = f.Len, ["path"] = f.Path }).ToList(),
    };

    [Fact]
    public void ParsesSingleAndMultiFileTorrents()
    {
        var data = new byte[40000];
        var single = new Dictionary<string, object> { ["name"] = "a.bin", ["piece length"] = 16384, ["length"] = 40000, ["pieces"] = Digests(data, 16384) };
        var t = TorrentInfo.Parse(B(new Dictionary<string, object>
        {
            ["announce"] = "http://t1/a",
            ["announce-list"] = new List<object> { new List<object> { "http://t1/a", "udp://t2:80" } },
            ["info"] = single,
        }));
        // 40000 / 16384 rounds up to 3 pieces.
        Assert.Equal((3, 40000L, 16384), (t.PieceCount, t.Total, t.PieceLength));
        Assert.Equal(new[] { "http://t1/a", "udp://t2:80" }, t.Trackers);
        var f = Assert.Single(t.Files);
        Assert.Equal(("a.bin", 0L, 40000L), (f.RelPath, f.Offset, f.Length));
        // The info-hash is the SHA-1 of the info dictionary exactly as written in the file.
        Assert.Equal(SHA1.HashData(B(single)), t.Hash);

        var m = TorrentInfo.Parse(B(new Dictionary<string, object> { ["info"] = MultiInfo(data, 32768, (new[] { "x", "1.txt" }, 10000), (new[] { "e" }, 0), (new[] { "y.bin" }, 30000)) }));
        // 40000 / 32768 rounds up to 2. The empty file "e" starts at 10000 and takes no space, so
        // y.bin starts there too.
        Assert.Equal((2, 40000L), (m.PieceCount, m.Total));
        Assert.Equal(new[] { Path.Combine("pack", "x", "1.txt"), Path.Combine("pack", "e"), Path.Combine("pack", "y.bin") }, m.Files.Select(x => x.RelPath));
        Assert.Equal(new[] { 0L, 10000L, 10000L }, m.Files.Select(x => x.Offset));
        // A pieces field that does not hold one digest per piece is refused.
        single["pieces"] = new byte[40];
        Assert.Throws<InvalidDataException>(() => TorrentInfo.FromInfo(B(single)));
    }

    [Fact]
    public void MagnetGivesHashTrackersAndName()
    {
        var hex = TorrentEngine.ParseMagnet("magnet:?xt=urn:btih:0123456789abcdef0123456789abcdef01234567&dn=My+File&tr=http%3A%2F%2Ft1%2Fa&tr=udp%3A%2F%2Ft2%3A80&tr=http%3A%2F%2Ft1%2Fa");
        Assert.Equal(Convert.FromHexString("0123456789abcdef0123456789abcdef01234567"), hex.Hash);
        // The repeated tr= is listed once, and "+" and percent escapes are decoded.
        Assert.Equal(new[] { "http://t1/a", "udp://t2:80" }, hex.Trackers);
        Assert.Equal("My File", hex.Name);
        // The base32 form of the same 20-byte hash must give the same bytes.
        Assert.Equal(hex.Hash, TorrentEngine.ParseMagnet("magnet:?xt=urn:btih:AERUKZ4JVPG66AJDIVTYTK6N54ASGRLH").Hash);
        Assert.Throws<FormatException>(() => TorrentEngine.ParseMagnet("magnet:?dn=x"));
    }

    [Fact]
    public void MagnetWithoutTracker_EndsWithTheReason()
    {
        var it = new DlItem { Kind = "magnet", Folder = Path.Combine(_dir, "out") };
        it.Urls.Add("magnet:?xt=urn:btih:0123456789abcdef0123456789abcdef01234567&dn=x");
        DlEngine.Start(it);
        // Stop is set after the wait so the item is halted even if it timed out.
        bool ended = SpinWait.SpinUntil(() => it.State == 4, 10_000);
        it.Stop = true;
        Assert.True(ended, it.Note);
        Assert.Equal("Link magnet không có tracker (tr=) nên không tìm được peer.", it.Error);
    }

    [Fact]
    public async Task DownloadsFromLoopbackSeederAndRefetchesCorruptPiece()
    {
        const int pl = 32768;
        // 82920 = 2 × 32768 + 17384. a.bin ends at 30000, inside piece 0.
        var data = new byte[82920];   // 3 pieces, the last one short; piece 0 crosses the file boundary
        new Random(7).NextBytes(data);
        var info = MultiInfo(data, pl, (new[] { "a.bin" }, 30000), (new[] { "sub", "b.bin" }, 52920));
        byte[] hash = SHA1.HashData(B(info));

        using var seed = new TcpListener(IPAddress.Loopback, 0);
        seed.Start();
        // Port 0 lets the OS pick a free port.
        int seedPort = ((IPEndPoint)seed.LocalEndpoint).Port, piece1 = 0;
        var seeder = Task.Run(async () =>
        {
            using var c = await seed.AcceptTcpClientAsync();
            var s = c.GetStream();
            var hs = new byte[68];
            s.ReadExactly(hs);
            // The reply echoes the client's 68-byte handshake, with the 8 reserved bytes cleared
            // and the info-hash at byte 28 set to the expected one.
            Array.Clear(hs, 20, 8);
            hash.CopyTo(hs, 28);
            s.Write(hs);
            s.Write(new byte[] { 0, 0, 0, 2, 5, 0xE0, 0, 0, 0, 1, 1 });   // bitfield: all 3 pieces; unchoke
            var lb = new byte[4];
            // ReadAtLeast with throwOnEndOfStream false returns fewer than 4 bytes when the client
            // closes, which ends the seeder.
            while (s.ReadAtLeast(lb, 4, false) == 4)
            {
                var m = new byte[BinaryPrimitives.ReadInt32BigEndian(lb)];
                s.ReadExactly(m);
                // Keep-alives and everything but request (id 6) are ignored. Each request is
                // answered with a piece message (id 7) carrying the same index and begin.
                if (m.Length == 0 || m[0] != 6) continue;
                int idx = BinaryPrimitives.ReadInt32BigEndian(m.AsSpan(1)), begin = BinaryPrimitives.ReadInt32BigEndian(m.AsSpan(5)), len = BinaryPrimitives.ReadInt32BigEndian(m.AsSpan(9));
                var r = new byte[13 + len];
                BinaryPrimitives.WriteInt32BigEndian(r, 9 + len);
                r[4] = 7;
                m.AsSpan(1, 8).CopyTo(r.AsSpan(5));
                data.AsSpan(idx * pl + begin, len).CopyTo(r.AsSpan(13));
                // The first copy of piece 1 is corrupt: its hash fails and the piece must be asked for again.
                if (idx == 1 && begin == 0 && ++piece1 == 1) r[13] ^= 0xFF;
                s.Write(r);
            }
        });

        using var tracker = new HttpListener();
        // HttpListener prefixes must end with "/".
        string announce = $"http://127.0.0.1:{FreePort()}/announce/";
        tracker.Prefixes.Add(announce);
        tracker.Start();
        string query = "";
        _ = Task.Run(async () =>
        {
            while (tracker.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await tracker.GetContextAsync(); } catch { return; }
                query = ctx.Request.RawUrl!.Split('?')[1];
                // Compact peer list: 6 bytes per peer, IPv4 address, then the port big-endian.
                var body = Encoding.ASCII.GetBytes("d8:intervali1800e5:peers6:").Concat(new byte[] { 127, 0, 0, 1, (byte)(seedPort >> 8), (byte)seedPort }).Concat("e"u8.ToArray()).ToArray();
                ctx.Response.OutputStream.Write(body);
                ctx.Response.Close();
            }
        });

        string file = Path.Combine(_dir, "t.torrent");
        File.WriteAllBytes(file, B(new Dictionary<string, object> { ["announce"] = announce, ["info"] = info }));
        var it = new DlItem { Kind = "torrent", Folder = Path.Combine(_dir, "out") };
        it.Urls.Add(file);
        var run = Task.Run(() => TorrentEngine.Run(it));
        // The 30 s race keeps a hung download from blocking the run. The await after it rethrows
        // any exception from Run.
        Assert.True(await Task.WhenAny(run, Task.Delay(30000)) == run, "download timed out");
        await run;

        Assert.Equal(3, it.State);
        Assert.Equal(data.Length, it.Size);
        Assert.Equal(data[..30000], File.ReadAllBytes(Path.Combine(it.Folder, "pack", "a.bin")));
        Assert.Equal(data[30000..], File.ReadAllBytes(Path.Combine(it.Folder, "pack", "sub", "b.bin")));
        // Exactly two requests for piece 1: the corrupt one and one refetch.
        Assert.Equal(2, piece1);
        // The tracker finds the swarm by the raw 20 bytes of the info-hash, percent-encoded.
        string ih = query.Split('&').First(q => q.StartsWith("info_hash="))[10..];
        // UrlDecodeToBytes, because the hash is raw bytes, not text.
        Assert.Equal(hash, System.Web.HttpUtility.UrlDecodeToBytes(ih));
        await seeder.WaitAsync(TimeSpan.FromSeconds(10));
    }

    private static int FreePort()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }
}
