using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CydaLio.Views;

/// <summary>
/// Bộ tải torrent / magnet của TiDownload (chỉ tải về, không chia sẻ): tracker HTTP và UDP, giao thức
/// peer, lấy metadata cho magnet (BEP 9/10). Trạng thái từng mục nằm trong <see cref="TorrentJob"/>.
/// </summary>
internal static class TorrentEngine
{
    /// <summary>Số peer kết nối cùng lúc cho một mục.</summary>
    public const int MaxPeers = 30;
    /// <summary>
    /// Pieces are requested in 16 KiB blocks, and the last block of a piece may be shorter.
    /// </summary>
    private const int Block = 16384;
    /// <summary>Số yêu cầu 16 KiB gửi trước mà chưa nhận.</summary>
    private const int Pipeline = 8;
    private const int Port = 6881;

    /// <summary>
    /// The 8-character prefix plus 12 digits make the 20 bytes that the handshake (offset 48) and
    /// the UDP announce (offset 36) copy.
    /// </summary>
    private static readonly byte[] PeerId = Encoding.ASCII.GetBytes("-CL0100-" + Random.Shared.NextInt64(100_000_000_000, 999_999_999_999));
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Tải một mục "torrent" (Urls[0] = file .torrent) hoặc "magnet" tới khi xong, dừng hoặc lỗi (gọi trên luồng riêng).</summary>
    public static void Run(DlItem it)
    {
        // State stays 1 while running. It becomes 2 on a stop and 3 on completion. An exception
        // leaves it at 1 and propagates to the caller.
        it.State = 1;
        it.Error = "";
        Directory.CreateDirectory(it.Folder);
        TorrentJob job;
        if (it.Kind == "magnet")
        {
            var m = ParseMagnet(it.Urls[0]);
            // Peers come only from trackers (no DHT), so a link without one would wait forever.
            if (m.Trackers.Count == 0) throw new FormatException("Link magnet không có tracker (tr=) nên không tìm được peer.");
            job = new TorrentJob(it, m.Hash, m.Trackers);
            // A dn= name is used only when the item has no file name yet.
            if (it.FileName == "" && m.Name != "") it.FileName = DlEngine.CleanName(m.Name);
        }
        else
        {
            var info = TorrentInfo.Parse(File.ReadAllBytes(it.Urls[0]));
            // A .torrent file supplies Info up front, so no metadata is fetched from peers.
            job = new TorrentJob(it, info.Hash, info.Trackers) { Info = info };
        }

        // Cancelling this token closes every peer socket.
        using var end = new CancellationTokenSource();
        var workers = new List<Thread>();
        try
        {
            var sw = Stopwatch.StartNew();
            long lastBytes = 0;
            double lastT = 0;
            while (!it.Stop)
            {
                // For a magnet, Info arrives later from a peer, and the files are prepared on the
                // first pass after that.
                if (job.Info != null && !job.Ready) Prepare(job);
                if (job.Ready && job.Complete) break;
                // AnnBusy keeps a second announce from starting while one is still running.
                if (!job.AnnBusy && DateTime.UtcNow >= job.NextAnn)
                {
                    job.AnnBusy = true;
                    new Thread(() => Announce(job)) { IsBackground = true, Name = "TiDownload tracker" }.Start();
                }
                // Dead threads are pruned so their slots can take new peers.
                workers.RemoveAll(t => !t.IsAlive);
                IPEndPoint? ep;
                while (workers.Count < MaxPeers && (ep = job.TakePeer()) != null)
                {
                    var peer = ep;
                    var t = new Thread(() => Peer(job, peer, end.Token)) { IsBackground = true, Name = "TiDownload peer" };
                    workers.Add(t);
                    t.Start();
                }
                double now = sw.Elapsed.TotalSeconds;
                if (now - lastT >= 1)
                {
                    long done = Interlocked.Read(ref job.Downloaded);
                    // The rate is bytes per second, measured over windows of at least 1 s.
                    it.Speed = (done - lastBytes) / (now - lastT);
                    lastBytes = done;
                    lastT = now;
                }
                it.Note = job.Info == null ? "Đang lấy thông tin torrent (" + job.Active + " peer)"
                    : job.Announced && job.KnownPeers == 0 ? "Chưa tìm thấy peer nào" : "";
                Thread.Sleep(250);
            }
        }
        finally
        {
            end.Cancel();
            // Each worker gets up to 3 s. They are background threads, so a stuck one does not
            // keep the process alive.
            foreach (var t in workers) t.Join(3000);
            job.Close();
            it.Speed = 0;
        }
        if (it.Stop) { it.State = 2; return; }
        it.Note = "";
        it.State = 3;
    }

    /// <summary>Khi đã có info: bảng mảnh → mở file → kiểm tra phần đã có (tải tiếp) → sẵn sàng.</summary>
    private static void Prepare(TorrentJob job)
    {
        var it = job.It;
        var info = job.Info;
        it.Size = info.Total;
        it.FileName = info.Name;
        // Files that did not exist hold nothing to check, so a new download skips hashing zeros.
        bool old = info.Files.Any(f => File.Exists(Path.Combine(it.Folder, f.RelPath)));
        job.InitBitmaps();
        // The counter restarts at 0 every time Prepare runs.
        Interlocked.Exchange(ref it.TorrentDone, 0);
        job.Open(it.Folder);
        if (old)
        {
            it.Note = "Đang kiểm tra phần đã tải...";
            for (int i = 0; i < info.PieceCount; i++)
            {
                // Stopping here leaves Ready false, and the Run loop then exits on Stop.
                if (it.Stop) return;
                job.VerifyExisting(i);
            }
            it.Note = "";
        }
        job.Ready = true;
    }

    // ===== Magnet =====

    /// <summary>magnet:?xt=urn:btih:&lt;40 hex | 32 base32&gt;&amp;dn=tên&amp;tr=tracker…</summary>
    public static (byte[] Hash, List<string> Trackers, string Name) ParseMagnet(string link)
    {
        byte[]? hash = null;
        var trackers = new List<string>();
        string name = "";
        int q = link.IndexOf('?');
        // Only the text after '?' is parsed, and empty pairs are skipped.
        foreach (var kv in (q < 0 ? "" : link[(q + 1)..]).Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int e = kv.IndexOf('=');
            if (e < 0) continue;
            // '+' becomes a space before percent-decoding.
            string k = kv[..e].ToLowerInvariant(), v = Uri.UnescapeDataString(kv[(e + 1)..].Replace('+', ' '));
            if (k == "xt" && v.StartsWith("urn:btih:", StringComparison.OrdinalIgnoreCase))
            {
                string h = v[9..];
                // 40 hex digits and 32 base32 characters both give 20 bytes. Any other length
                // leaves hash null and ends in the FormatException below.
                hash = h.Length == 40 ? Convert.FromHexString(h) : h.Length == 32 ? Base32(h) : null;
            }
            else if (k == "tr" && v != "" && !trackers.Contains(v)) trackers.Add(v);
            else if (k == "dn") name = v;
        }
        if (hash == null) throw new FormatException("Link magnet không có mã btih hợp lệ.");
        return (hash, trackers, name);
    }

    private static byte[] Base32(string s)
    {
        // 32 characters × 5 bits = 160 bits, which is 20 bytes.
        var r = new byte[s.Length * 5 / 8];
        int bits = 0, acc = 0, n = 0;
        foreach (char c in s.ToUpperInvariant())
        {
            int v = c >= 'A' && c <= 'Z' ? c - 'A' : c >= '2' && c <= '7' ? c - '2' + 26 : throw new FormatException("Mã btih hỏng.");
            acc = (acc << 5) | v;
            bits += 5;
            // Only the low 13 bits of acc are ever read, so its high bits overflowing in unchecked
            // int does not change the output.
            if (bits >= 8) { bits -= 8; r[n++] = (byte)(acc >> bits); }
        }
        return r;
    }

    // ===== Tracker =====

    /// <summary>Báo mọi tracker cùng lúc, nhận peer; lần sau theo interval của tracker (tracker lỗi hết thì thử lại sau 1 phút).</summary>
    private static void Announce(TorrentJob job)
    {
        try
        {
            var info = job.Info;
            // While the size is unknown, left is sent as 1 so it is never 0.
            long left = info == null ? 1 : Math.Max(0, info.Total - Interlocked.Read(ref job.It.TorrentDone));
            int interval = 0;
            bool ok = false;
            var lk = new object();
            // Trackers are asked in parallel. A failing tracker is skipped silently, and the
            // others still count.
            Parallel.ForEach(job.Trackers, tr =>
            {
                try
                {
                    int iv;
                    var peers = tr.StartsWith("udp://", StringComparison.OrdinalIgnoreCase) ? Udp(job, new Uri(tr), left, out iv) : HttpAnnounce(job, tr, left, out iv);
                    job.AddPeers(peers);
                    // The next announce waits for the longest interval among the trackers that
                    // answered.
                    lock (lk) { ok = true; interval = Math.Max(interval, iv); }
                }
                catch { }
            });
            // The "started" event goes out until one tracker has taken it.
            if (ok) job.Announced = true;
            // For example, an interval of 30 becomes 60 and 3600 becomes 1800. If every tracker
            // failed, the retry comes after 60 s.
            job.NextAnn = DateTime.UtcNow.AddSeconds(ok ? Math.Clamp(interval, 60, 1800) : 60);
        }
        finally { job.AnnBusy = false; }
    }

    private static List<IPEndPoint> HttpAnnounce(TorrentJob job, string url, long left, out int interval)
    {
        // Adds '&' when the tracker URL already has a query string.
        var sb = new StringBuilder(url).Append(url.Contains('?') ? '&' : '?')
            .Append("info_hash=").Append(Esc(job.Hash)).Append("&peer_id=").Append(Esc(PeerId))
            .Append("&port=").Append(Port).Append("&uploaded=0&downloaded=").Append(Interlocked.Read(ref job.Downloaded))
            .Append("&left=").Append(left).Append("&compact=1&numwant=80");
        if (!job.Announced) sb.Append("&event=started");
        // Blocking is acceptable because this runs on the announce thread, and it is bounded by
        // the 20 s client timeout.
        var d = TorrentBytes.Dict(Http.GetByteArrayAsync(sb.ToString()).GetAwaiter().GetResult());
        if (d.TryGetValue("failure reason", out var f)) throw new IOException(TorrentBytes.Text(f));
        interval = d.TryGetValue("interval", out var iv) ? (int)TorrentBytes.Num(iv) : 1800;
        // Only compact lists are read: 6 bytes per IPv4 peer and 18 per IPv6 peer. A non-compact
        // peer list yields no peers.
        var list = Compact(d.GetValueOrDefault("peers") as byte[], 6);
        list.AddRange(Compact(d.GetValueOrDefault("peers6") as byte[], 18));
        return list;
    }

    /// <summary>
    /// Percent-encodes every byte outside the unreserved set, because the hash and peer id are raw
    /// bytes, not text.
    /// </summary>
    private static string Esc(byte[] b)
    {
        var sb = new StringBuilder();
        foreach (byte x in b)
            if (x is >= (byte)'a' and <= (byte)'z' or >= (byte)'A' and <= (byte)'Z' or >= (byte)'0' and <= (byte)'9' or (byte)'-' or (byte)'.' or (byte)'_' or (byte)'~') sb.Append((char)x);
            else sb.Append('%').Append(x.ToString("X2"));
        return sb.ToString();
    }

    /// <summary>Danh sách peer dạng gọn: địa chỉ (4 hoặc 16 byte) + cổng (2 byte, big-endian).</summary>
    private static List<IPEndPoint> Compact(byte[]? b, int size)
    {
        var r = new List<IPEndPoint>();
        // A trailing partial entry is ignored.
        for (int i = 0; b != null && i + size <= b.Length; i += size)
            r.Add(new IPEndPoint(new IPAddress(b.AsSpan(i, size - 2)), BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + size - 2))));
        return r;
    }

    /// <summary>Tracker UDP (BEP 15): connect lấy connection id, rồi announce.</summary>
    private static List<IPEndPoint> Udp(TorrentJob job, Uri u, long left, out int interval)
    {
        using var udp = new UdpClient();
        // After 15 s, Receive throws and that tracker counts as failed.
        udp.Client.ReceiveTimeout = 15000;
        udp.Connect(u.Host, u.Port);
        int tid = Random.Shared.Next();
        var c = new byte[16];
        // Bytes 0 to 7 hold the constant BEP 15 requires in a connect request. Bytes 8 to 11 stay
        // 0, which is the connect action.
        BinaryPrimitives.WriteInt64BigEndian(c, 0x41727101980);
        BinaryPrimitives.WriteInt32BigEndian(c.AsSpan(12), tid);
        var r = UdpAsk(udp, c, 0, tid, 16);
        var a = new byte[98];
        // The connection id from bytes 8 to 15 of the reply opens the announce.
        r.AsSpan(8, 8).CopyTo(a);
        BinaryPrimitives.WriteInt32BigEndian(a.AsSpan(8), 1);
        BinaryPrimitives.WriteInt32BigEndian(a.AsSpan(12), tid);
        job.Hash.CopyTo(a, 16);
        PeerId.CopyTo(a, 36);
        BinaryPrimitives.WriteInt64BigEndian(a.AsSpan(56), Interlocked.Read(ref job.Downloaded));
        BinaryPrimitives.WriteInt64BigEndian(a.AsSpan(64), left);
        // Event 2 is sent until some tracker has accepted an announce, and 0 after that.
        BinaryPrimitives.WriteInt32BigEndian(a.AsSpan(80), job.Announced ? 0 : 2);
        BinaryPrimitives.WriteInt32BigEndian(a.AsSpan(88), tid);
        // −1 asks for the tracker's default number of peers.
        BinaryPrimitives.WriteInt32BigEndian(a.AsSpan(92), -1);
        BinaryPrimitives.WriteUInt16BigEndian(a.AsSpan(96), Port);
        r = UdpAsk(udp, a, 1, tid, 20);
        interval = BinaryPrimitives.ReadInt32BigEndian(r.AsSpan(8));
        // Peers start at byte 20 and are IPv4 only, 6 bytes each.
        return Compact(r[20..], 6);
    }

    private static byte[] UdpAsk(UdpClient udp, byte[] req, int action, int tid, int min)
    {
        udp.Send(req, req.Length);
        IPEndPoint? from = null;
        var r = udp.Receive(ref from);
        // A reply with the wrong action or transaction id fails this tracker. Any text after byte
        // 8 becomes the error message.
        if (r.Length < min || BinaryPrimitives.ReadInt32BigEndian(r) != action || BinaryPrimitives.ReadInt32BigEndian(r.AsSpan(4)) != tid)
            throw new IOException(r.Length >= 8 ? Encoding.UTF8.GetString(r, 8, r.Length - 8) : "Tracker UDP trả lời sai.");
        return r;
    }

    // ===== Peer =====

    /// <summary>Một peer trên luồng riêng: lỗi chỉ kết thúc peer đó.</summary>
    private static void Peer(TorrentJob job, IPEndPoint ep, CancellationToken end)
    {
        try
        {
            using var tcp = new TcpClient(ep.AddressFamily);
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(end))
            {
                // The connect attempt is limited to 10 s and also ends when the item stops.
                cts.CancelAfter(10_000);
                tcp.ConnectAsync(ep, cts.Token).AsTask().GetAwaiter().GetResult();
            }
            // Closing the socket wakes a blocked read when the item stops or completes.
            using var reg = end.Register(() => { try { tcp.Close(); } catch { } });
            tcp.ReceiveTimeout = 60_000;
            tcp.SendTimeout = 60_000;
            // Only connected peers are counted, and this count appears in the note while metadata
            // is awaited.
            Interlocked.Increment(ref job.Active);
            try { new Wire(job, tcp.Client, end).Run(); }
            finally { Interlocked.Decrement(ref job.Active); }
        }
        catch { }
    }

    /// <summary>Giao thức peer (BEP 3) phía tải về, kèm ut_metadata (BEP 9/10) khi chưa có info.</summary>
    private sealed class Wire
    {
        private const byte MyMeta = 1;     // our ut_metadata id in the extended handshake
        private readonly TorrentJob job;
        private readonly Socket sock;
        private readonly NetworkStream s;
        private readonly CancellationToken end;
        private bool[] has = Array.Empty<bool>();
        private bool choked = true;
        /// <summary>
        /// piece −1 means no piece is held. next is the next request offset, left is the number of
        /// blocks not yet received, and asked is the number of requests still outstanding.
        /// </summary>
        private int piece = -1, next, left, asked, bad;
        private byte[] buf = Array.Empty<byte>();
        private bool[] blk = Array.Empty<bool>();
        private byte[]? meta;
        private int metaLeft;
        private DateTime lastSend = DateTime.UtcNow;

        public Wire(TorrentJob job, Socket sock, CancellationToken end)
        {
            this.job = job;
            this.sock = sock;
            // The stream does not own the socket. The TcpClient in Peer closes it.
            s = new NetworkStream(sock, false);
            this.end = end;
        }

        public void Run()
        {
            var hs = new byte[68];
            hs[0] = 19;
            Encoding.ASCII.GetBytes("BitTorrent protocol").CopyTo(hs, 1);
            // Byte 25 is reserved byte 5, where bit 0x10 announces BEP 10.
            hs[25] = 0x10;                 // extension protocol (BEP 10)
            job.Hash.CopyTo(hs, 28);
            PeerId.CopyTo(hs, 48);
            s.Write(hs);
            var ph = new byte[68];
            s.ReadExactly(ph);
            // Only the length byte and the info hash are checked. A peer serving a different
            // torrent is dropped.
            if (ph[0] != 19 || !TorrentBytes.EqRange(ph, 28, job.Hash, 0, 20)) return;
            bool ext = (ph[25] & 0x10) != 0;
            // Without Info, a peer lacking the extension protocol cannot supply metadata.
            if (job.Info == null && !ext) return;
            // The extended handshake (id 0) advertises ut_metadata as our id 1, which is MyMeta.
            if (ext) Send(20, new byte[] { 0 }.Concat(Encoding.ASCII.GetBytes("d1:md11:ut_metadatai1eee")).ToArray());
            Send(2, Array.Empty<byte>());  // interested
            try
            {
                int idle = 0;
                while (!end.IsCancellationRequested && !(job.Ready && job.Complete))
                {
                    Fill();
                    // Polls in half-seconds so a job that became ready or a piece that was released
                    // is taken up without waiting for the peer to speak.
                    if (!sock.Poll(500_000, SelectMode.SelectRead))
                    {
                        // 240 polls × 0.5 s is two minutes.
                        if (++idle > 240) return;  // two minutes of silence
                        // A keep-alive goes out after 90 s without sending anything.
                        if (DateTime.UtcNow - lastSend > TimeSpan.FromSeconds(90)) Send(-1, Array.Empty<byte>());
                        continue;
                    }
                    idle = 0;
                    var lb = new byte[4];
                    s.ReadExactly(lb);
                    int len = BinaryPrimitives.ReadInt32BigEndian(lb);
                    if (len == 0) continue;        // keep-alive
                    // Lengths above 2 MiB end the connection before any buffer is allocated.
                    if (len < 0 || len > 1 << 21) return;
                    var m = new byte[len];
                    s.ReadExactly(m);
                    if (!Handle(m)) return;
                }
            }
            finally { if (piece >= 0) job.Release(piece); }
        }

        private bool Handle(byte[] m)
        {
            switch (m[0])
            {
                case 0:  // choke: the peer drops our requests, so the piece goes back to the pool
                    choked = true;
                    if (piece >= 0) { job.Release(piece); piece = -1; }
                    break;
                case 1: choked = false; break;
                case 4:
                    if (m.Length >= 5) SetHave(BinaryPrimitives.ReadInt32BigEndian(m.AsSpan(1)));
                    break;
                case 5:
                    // The bitfield is padded to PieceCount, so a short one does not index out of
                    // range.
                    has = new bool[Math.Max((m.Length - 1) * 8, job.Info?.PieceCount ?? 0)];
                    for (int i = 0; i < (m.Length - 1) * 8; i++) has[i] = (m[1 + i / 8] & (0x80 >> (i % 8))) != 0;
                    break;
                case 7:
                    if (m.Length >= 9) return OnBlock(m);
                    break;
                case 20:
                    if (m.Length >= 2) return Ext(m);
                    break;
            }
            return true;
        }

        private void SetHave(int i)
        {
            // Indexes of 2^24 or more are ignored, so a have message cannot force a huge resize.
            if (i < 0 || i >= 1 << 24) return;
            if (i >= has.Length) Array.Resize(ref has, Math.Max(i + 1, job.Info?.PieceCount ?? 0));
            has[i] = true;
        }

        /// <summary>Nhận một khối 16 KiB; đủ mảnh thì kiểm SHA-1: đúng → Finish, sai → trả mảnh cho peer khác (hoặc chính peer này) tải lại.</summary>
        private bool OnBlock(byte[] m)
        {
            int idx = BinaryPrimitives.ReadInt32BigEndian(m.AsSpan(1)), begin = BinaryPrimitives.ReadInt32BigEndian(m.AsSpan(5)), n = m.Length - 9;
            // Blocks for a piece already released or finished, and unaligned or out-of-range
            // blocks, are dropped without counting.
            if (idx != piece || begin < 0 || begin % Block != 0 || begin + n > buf.Length) return true;
            SpeedLimit.Take(n);
            job.Count(n);
            asked--;
            Buffer.BlockCopy(m, 9, buf, begin, n);
            // A repeated block is copied again but does not lower left twice.
            if (!blk[begin / Block]) { blk[begin / Block] = true; left--; }
            if (left > 0) return true;
            int p = piece;
            piece = -1;
            if (job.HashOk(p, buf)) { job.Finish(p, buf); return true; }
            job.Release(p);
            // A peer that keeps sending bad data is dropped.
            return ++bad < 5;
        }

        /// <summary>Chọn mảnh và gửi yêu cầu cho tới khi có <see cref="Pipeline"/> khối đang chờ.</summary>
        private void Fill()
        {
            if (!job.Ready || choked) return;
            if (piece < 0)
            {
                // The bitfield may have arrived before Info was known.
                if (has.Length < job.Info.PieceCount) Array.Resize(ref has, job.Info.PieceCount);
                piece = job.PickPiece(has);
                if (piece < 0) return;
                buf = new byte[job.PieceLen(piece)];
                // The last piece may be shorter. A 40000-byte piece needs 3 blocks, and the last
                // request asks for 7232 bytes.
                blk = new bool[(buf.Length + Block - 1) / Block];
                left = blk.Length;
                next = 0;
                asked = 0;
            }
            while (asked < Pipeline && next < buf.Length)
            {
                var r = new byte[12];
                BinaryPrimitives.WriteInt32BigEndian(r, piece);
                BinaryPrimitives.WriteInt32BigEndian(r.AsSpan(4), next);
                BinaryPrimitives.WriteInt32BigEndian(r.AsSpan(8), Math.Min(Block, buf.Length - next));
                Send(6, r);
                // next moves a full block even after a short request, which pushes it past the end
                // and stops the loop.
                next += Block;
                asked++;
            }
        }

        /// <summary>Tin nhắn mở rộng: bắt tay (ut_metadata, metadata_size) hoặc một mảnh metadata.</summary>
        private bool Ext(byte[] m)
        {
            int p = 2;
            var d = TorrentBytes.Read(m, ref p) as Dictionary<string, object>;
            if (d == null) return true;
            if (m[1] == 0)
            {
                // The peer's ut_metadata id from its handshake is the message id we must use for
                // requests to it.
                int id = (int)TorrentBytes.Num((d.GetValueOrDefault("m") as Dictionary<string, object>)?.GetValueOrDefault("ut_metadata"));
                long size = TorrentBytes.Num(d.GetValueOrDefault("metadata_size"));
                // Once Info is known, the peer is kept for downloading pieces. Otherwise, a
                // missing id or a size that is zero or above 16 MiB drops it.
                if (job.Info != null || id <= 0 || size <= 0 || size > 16 << 20) return job.Info != null;
                meta = new byte[size];
                metaLeft = (int)((size + Block - 1) / Block);
                for (int i = 0; i < metaLeft; i++)
                    Send(20, new[] { (byte)id }.Concat(Encoding.ASCII.GetBytes("d8:msg_typei0e5:piecei" + i + "ee")).ToArray());
                return true;
            }
            // Replies to our requests carry our own id, MyMeta.
            if (m[1] != MyMeta || meta == null) return true;
            long type = TorrentBytes.Num(d.GetValueOrDefault("msg_type")), i2 = TorrentBytes.Num(d.GetValueOrDefault("piece"));
            if (type != 1) return job.Info != null;    // reject: this peer can't give the metadata
            // The piece data follows the bencoded dictionary, which Read has already moved p past.
            int off = (int)i2 * Block, n = m.Length - p;
            // An offset outside the announced size drops the peer.
            if (i2 < 0 || off + n > meta.Length) return false;
            Buffer.BlockCopy(m, p, meta, off, n);
            if (--metaLeft > 0) return true;
            var got = meta;
            meta = null;
            // The info dictionary must hash to the magnet's btih before anything trusts it.
            if (!TorrentBytes.EqRange(SHA1.HashData(got), 0, job.Hash, 0, 20)) return false;
            var info = TorrentInfo.FromInfo(got);
            // The first verified metadata wins. A later result from another peer leaves it in
            // place.
            lock (job.Lk) job.Info ??= info;
            return true;
        }

        /// <summary>Gửi tin nhắn (id −1 = keep-alive).</summary>
        private void Send(int id, byte[] payload)
        {
            // The length prefix does not count itself, so a keep-alive is four zero bytes.
            var b = new byte[4 + (id < 0 ? 0 : 1) + payload.Length];
            BinaryPrimitives.WriteInt32BigEndian(b, b.Length - 4);
            if (id >= 0) b[4] = (byte)id;
            payload.CopyTo(b, b.Length - payload.Length);
            s.Write(b);
            lastSend = DateTime.UtcNow;
        }
    }
}
