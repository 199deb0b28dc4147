/*
 * Tracks one torrent download's pieces and maps them onto the files on disk. Peer endpoints are
 * deduplicated into a queue that workers drain with TakePeer. Workers claim pieces with PickPiece,
 * then either Release them or, once HashOk passes, hand the data to Finish, which writes it and
 * marks it held. Lk guards the bitmaps, counters and peer queue, while the io lock serializes file
 * seeks and transfers. Info must be set before InitBitmaps, and Open must run before Write, Read,
 * Finish or VerifyExisting so data reaches the files.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;

namespace CydaLio.Views;

/// <summary>Per-download torrent state + swarm engine.</summary>
internal class TorrentJob
{
    public readonly DlItem It;
    public readonly byte[] Hash;
    public readonly List<string> Trackers;
    public TorrentInfo Info;
    public bool[] Have;
    public bool[] InProg;
    public int HaveCount;
    public long Downloaded;   // bytes written this session
    public int Active;        // open peer connections
    public readonly object Lk = new object();
    private readonly object io = new object();
    private readonly List<System.IO.FileStream> fss = new List<System.IO.FileStream>();
    private readonly Queue<IPEndPoint> pending = new Queue<IPEndPoint>();
    /// <summary>
    /// Keyed by the endpoint's string form and never cleared, so each peer is queued at most once
    /// per job, even after it has been taken.
    /// </summary>
    private readonly HashSet<string> seen = new HashSet<string>();
    public volatile bool Ready;
    public DateTime NextAnn = DateTime.UtcNow;
    public volatile bool AnnBusy;
    public bool Announced;

    public TorrentJob(DlItem it, byte[] hash, List<string> trackers)
    {
        It = it; Hash = hash; Trackers = trackers;
    }

    public bool Complete { get { lock (Lk) { return Info != null && HaveCount == Info.PieceCount; } } }
    public int PendingCount { get { lock (Lk) { return pending.Count; } } }
    public int KnownPeers { get { lock (Lk) { return seen.Count; } } }
    /// <summary>
    /// Only the last piece can be short: with piece length 262144 and total 600000, piece 2 gives
    /// 600000 - 524288 = 75712.
    /// </summary>
    public int PieceLen(int i) { return (int)Math.Min(Info.PieceLength, Info.Total - (long)i * Info.PieceLength); }

    public void AddPeers(IEnumerable<IPEndPoint> peers)
    {
        lock (Lk) foreach (var p in peers) if (seen.Add(p.ToString())) pending.Enqueue(p);
    }

    public IPEndPoint TakePeer()
    {
        lock (Lk) { return pending.Count > 0 ? pending.Dequeue() : null; }
    }

    public void InitBitmaps()
    {
        lock (Lk){ Have=new bool[Info.PieceCount]; InProg=new bool[Info.PieceCount]; HaveCount=0; }
    }

    private static readonly Random Rnd = new Random();
    public int PickPiece(bool[] peerHave)
    {
        lock (Lk)
        {
            int n=Info.PieceCount;
            int start=Rnd.Next(n);              // random start → little per-piece duplication across workers
            // Scans with wraparound from the random start. Setting InProg keeps other workers off
            // the piece until Release or Finish. Returns -1 when this peer has nothing needed, and
            // peerHave must cover every piece index.
            for (int i=0;i<n;i++){int p=(start+i)%n; if(!Have[p]&&!InProg[p]&&peerHave[p]){InProg[p]=true; return p;}}
            return -1;
        }
    }

    public void Release(int i) { lock (Lk) InProg[i] = false; }

    public void Count(long n) { System.Threading.Interlocked.Add(ref Downloaded, n); }

    // SHA-1 verify of a piece. Returns false on hash mismatch.
    public bool HashOk(int i, byte[] data)
    {
        using var sha = SHA1.Create();
        var h = sha.ComputeHash(data);
        // Info.Pieces holds the 20-byte digests back to back, so piece i's digest starts at i *
        // 20.
        return TorrentBytes.EqRange(h, 0, Info.Pieces, i * 20, 20);
    }

    public void Finish(int i, byte[] data)
    {
        // The offset uses the full piece length because only the last piece is short. Writing
        // happens outside Lk, so disk I/O holds only the io lock.
        Write((long)i * Info.PieceLength, data);
        lock (Lk)
        {
            Have[i] = true; InProg[i] = false; HaveCount++;
            It.TorrentDone += data.Length;
        }
    }

    // Resume check: hash a piece of any already-existing file data. Any mismatch
    // means "not have" — never trust an imported piece we cannot prove.
    public void VerifyExisting(int i)
    {
        var data = Read((long)i * Info.PieceLength, PieceLen(i));
        if (HashOk(i, data)) { lock (Lk) { Have[i] = true; HaveCount++; It.TorrentDone += data.Length; } }
    }

    public void Open(string root)
    {
        foreach (var f in Info.Files)
        {
            string path = PathInRoot(root, f.RelPath);
            string dir = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            // OpenOrCreate with shared read/write keeps existing bytes, so VerifyExisting can hash
            // them on resume.
            var fs = new System.IO.FileStream(path, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite, 65536);
            if (fs.Length != f.Length) fs.SetLength(f.Length);  // extend / create; keep untouched existing bytes
            fss.Add(fs);
        }
    }

    private static string PathInRoot(string root, string rel)
    {
        string baseDir = System.IO.Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root);
        string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDir, rel));
        // The trailing separator stops a sibling folder such as "dl2" from passing as inside "dl",
        // so a relative path like "../x" throws.
        string prefix = System.IO.Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + System.IO.Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("Torrent file path lies outside the download folder: " + rel);
        return full;
    }

    public void Close()
    {
        lock (io)
        {
            // Dispose errors are swallowed so the remaining streams still close.
            foreach (var f in fss) { try { f.Dispose(); } catch { } }
            fss.Clear();
        }
    }

    public void Write(long off, byte[] data)
    {
        lock (io)
        {
            for (int i = 0; i < fss.Count; i++)
            {
                var f = Info.Files[i];
                // Intersects the range with each file's span. With files of 100 and 50 bytes, 40
                // bytes at offset 80 put 20 bytes at position 80 of file 0 and data[20..40] at
                // position 0 of file 1. This relies on fss matching Info.Files order.
                long s = Math.Max(off, f.Offset), e = Math.Min(off + data.Length, f.Offset + f.Length);
                if (s < e)
                {
                    fss[i].Seek(s - f.Offset, System.IO.SeekOrigin.Begin);
                    fss[i].Write(data, (int)(s - off), (int)(e - s));
                }
            }
        }
    }

    public byte[] Read(long off, int len)
    {
        var buf = new byte[len];
        lock (io)
        {
            for (int i = 0; i < fss.Count; i++)
            {
                var f = Info.Files[i];
                long s = Math.Max(off, f.Offset), e = Math.Min(off + len, f.Offset + f.Length);
                if (s < e)
                {
                    int blen = (int)(e - s), bo = (int)(s - off), r = 0;
                    fss[i].Seek(s - f.Offset, System.IO.SeekOrigin.Begin);
                    // Reads loop because a stream may return fewer bytes than asked; on end of
                    // stream the rest of buf stays zero.
                    while (r < blen) { int n = fss[i].Read(buf, bo + r, blen - r); if (n <= 0) break; r += n; }
                }
            }
        }
        return buf;
    }
}
