using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CydaLio.Core;

namespace CydaLio.Views;

/// <summary>
/// Phân tích dung lượng: thư mục nào chiếm nhiều chỗ, bấm đúp để đi sâu. Ổ NTFS chạy bằng quyền
/// Admin thì đọc thẳng bảng MFT (<see cref="NtfsMft"/>), còn lại duyệt từng thư mục.
/// </summary>
public sealed class DiskUsageView : UserControl, IKeepOnThemeChange
{
    /// <summary>Bản ghi gốc (thư mục "\") của ổ NTFS.</summary>
    private const int MftRoot = 5;
    /// <summary>Thư mục có hàng chục nghìn mục (vd WinSxS) chỉ hiện những mục lớn nhất.</summary>
    private const int MaxRows = 500;

    private readonly ComboBox _drives = new() { MinWidth = 120, Margin = new Thickness(0, 0, 8, 0) };
    private readonly Wpf.Ui.Controls.Button _scan, _folder, _cancel, _up;
    private readonly ProgressBar _progress = new() { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
    private readonly TextBlock _status = ToolUi.Hint(""), _path = ToolUi.Text("");
    private readonly ListBox _list = new() { MinHeight = 320, MaxHeight = 640, Margin = new Thickness(0, 8, 0, 0), HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private CancellationTokenSource? _cts;
    private Tree? _tree;
    private int _current;

    /// <summary>Giữ trang khi đang quét hoặc đã có kết quả, để đổi theme không mất lần quét.</summary>
    public bool KeepOnThemeChange => _cts != null || _tree != null;

    public DiskUsageView()
    {
        foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable))
            _drives.Items.Add(d.Name);
        _drives.SelectedItem = _drives.Items.Cast<string>().FirstOrDefault(n =>
            string.Equals(n, Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase));
        if (_drives.SelectedIndex < 0 && _drives.Items.Count > 0) _drives.SelectedIndex = 0;

        _scan = ToolUi.Button("Phân tích ổ", (_, _) => { if (_drives.SelectedItem is string d) Scan(d); }, primary: true);
        _folder = ToolUi.Button("Chọn thư mục...", (_, _) => PickFolder());
        _cancel = ToolUi.Button("Hủy", (_, _) => _cts?.Cancel());
        _cancel.IsEnabled = false;
        _up = ToolUi.Button("Lên trên", (_, _) => { if (_tree != null && _current != _tree.Root) Show(_tree.Parent(_current)); });
        _up.IsEnabled = false;
        _path.FontWeight = FontWeights.SemiBold;

        _list.MouseDoubleClick += (_, _) =>
        {
            if (_tree != null && _list.SelectedItem is FrameworkElement { Tag: int i } && _tree.First[i] >= 0) Show(i);
        };

        var row = ToolUi.Row(_drives, _scan, _folder, _cancel);
        var adminNote = ToolUi.Hint("Chạy bằng quyền Admin để đọc nhanh bảng MFT của ổ NTFS; hiện tại sẽ duyệt từng thư mục (chậm hơn).");
        if (Elevation.IsAdmin) adminNote.Visibility = Visibility.Collapsed;
        Content = ToolUi.Page(
            ToolUi.Card(ToolUi.Title("Phân tích dung lượng"), adminNote, row, _progress, _status),
            ToolUi.Card(ToolUi.Row(_up, _path), _list));
    }

    private void PickFolder()
    {
        if (ToolUi.PickFolder(this, "Chọn thư mục cần phân tích") is { } dir) Scan(dir);
    }

    private async void Scan(string path)
    {
        if (_cts != null) return;
        var cts = _cts = new CancellationTokenSource();
        var ct = cts.Token;
        SetBusy(true);
        _status.Text = "Đang phân tích " + path + "...";
        // Tiến độ báo từ luồng nền, đưa về luồng giao diện.
        void Report(string text) => Dispatcher.BeginInvoke(() => { if (_cts == cts) _status.Text = text; });

        string note = "";
        try
        {
            var tree = await Task.Run(() =>
            {
                // Chỉ thư mục gốc của ổ mới đọc được bằng MFT.
                var root = Path.GetPathRoot(path);
                if (root != null && string.Equals(root, path, StringComparison.OrdinalIgnoreCase) && Elevation.IsAdmin
                    && new DriveInfo(root).DriveFormat == "NTFS")
                {
                    var e = NtfsMft.Read(root[0], () => ct.IsCancellationRequested,
                        n => Report($"Đang đọc MFT: {n:N0} bản ghi..."), out var err);
                    ct.ThrowIfCancellationRequested();
                    if (e != null && e.Count > MftRoot && e.Used[MftRoot]) return new Tree(e, MftRoot, root);
                    note = $"Không đọc được MFT ({err}), đã duyệt từng thư mục.  ";
                }
                return new Tree(Walk(path, ct, n => Report($"Đang duyệt: {n:N0} thư mục...")), 0, path);
            }, ct);
            _tree = tree;
            Show(tree.Root);
            _status.Text = note + _status.Text;
        }
        catch (OperationCanceledException) { _status.Text = "Đã hủy."; }
        catch (Exception ex)
        {
            var crash = CrashLog.Write(ex, "Phân tích dung lượng");
            _status.Text = "Lỗi: " + ex.Message + (crash == null ? "" : $" (chi tiết: {crash})");
        }
        finally
        {
            _cts = null;
            cts.Dispose();
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        _scan.IsEnabled = _folder.IsEnabled = _drives.IsEnabled = !busy;
        _cancel.IsEnabled = busy;
        _progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Liệt kê con của một thư mục, lớn nhất ở trên.</summary>
    private void Show(int node)
    {
        var t = _tree!;
        _current = node;
        _path.Text = t.PathOf(node);
        _up.IsEnabled = node != t.Root;
        var kids = t.Children(node).OrderByDescending(c => t.Total[c]).ToList();
        long whole = Math.Max(1, t.Total[node]);
        _list.Items.Clear();
        foreach (var c in kids.Take(MaxRows)) _list.Items.Add(Row(t, c, whole));
        if (kids.Count > MaxRows)
            _list.Items.Add(ToolUi.Hint($"... và {kids.Count - MaxRows:N0} mục nhỏ hơn"));
        _status.Text = $"{t.PathOf(node)}: {SysTools.Size(t.Total[node])}, {kids.Count:N0} mục.";
    }

    private static FrameworkElement Row(Tree t, int i, long whole)
    {
        bool dir = t.E.IsDir[i];
        var g = new Grid { Tag = i, Margin = new Thickness(0, 2, 0, 2) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
        var name = ToolUi.Text(dir ? t.E.Name[i] + "\\" : t.E.Name[i]);
        name.Margin = new Thickness(0);
        name.TextWrapping = TextWrapping.NoWrap;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        if (dir) name.FontWeight = FontWeights.SemiBold;
        double pct = t.Total[i] * 100.0 / whole;
        var bar = new ProgressBar { Value = pct, Height = 6, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        var size = ToolUi.Text(SysTools.Size(t.Total[i]));
        size.Margin = new Thickness(0);
        size.TextAlignment = TextAlignment.Right;
        var share = ToolUi.Hint($"{pct:0.#}%");
        share.Margin = new Thickness(0);
        share.TextAlignment = TextAlignment.Right;
        Grid.SetColumn(bar, 1);
        Grid.SetColumn(size, 2);
        Grid.SetColumn(share, 3);
        g.Children.Add(name);
        g.Children.Add(bar);
        g.Children.Add(size);
        g.Children.Add(share);
        return g;
    }

    /// <summary>
    /// Duyệt thư mục (không cần quyền Admin), ghi thành cùng dạng bảng như MFT: mục 0 là thư mục
    /// gốc. Bỏ qua thư mục không vào được và điểm nối (junction) để không đếm trùng.
    /// </summary>
    private static MftEntries Walk(string root, CancellationToken ct, Action<int> progress)
    {
        var parent = new List<int> { -1 };
        var isDir = new List<bool> { true };
        var name = new List<string> { root };
        var size = new List<long> { 0 };
        var opts = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        var stack = new Stack<(int Index, string Path)>();
        stack.Push((0, root));
        int dirs = 0;
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (index, path) = stack.Pop();
            try
            {
                foreach (var f in new DirectoryInfo(path).EnumerateFileSystemInfos("*", opts))
                {
                    bool d = f is DirectoryInfo;
                    if (d) stack.Push((parent.Count, f.FullName));
                    parent.Add(index);
                    isDir.Add(d);
                    name.Add(f.Name);
                    size.Add(f is FileInfo fi ? fi.Length : 0);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            if (++dirs % 500 == 0) progress(dirs);
        }
        return new MftEntries
        {
            Count = parent.Count, Parent = parent.ToArray(), Used = Enumerable.Repeat(true, parent.Count).ToArray(),
            IsDir = isDir.ToArray(), Name = name.ToArray(), Size = size.ToArray(),
        };
    }

    /// <summary>
    /// Cây thư mục trên bảng mục (MFT hoặc duyệt thư mục): danh sách con móc nối và tổng dung
    /// lượng cộng dồn từ lá lên gốc.
    /// </summary>
    private sealed class Tree
    {
        public readonly MftEntries E;
        public readonly int Root;
        public readonly string RootPath;
        public readonly long[] Total;
        /// <summary>Con đầu tiên / em kế tiếp; -1 là hết.</summary>
        public readonly int[] First, Next;

        public Tree(MftEntries e, int root, string rootPath)
        {
            E = e; Root = root; RootPath = rootPath;
            int n = e.Count;
            First = Enumerable.Repeat(-1, n).ToArray();
            Next = Enumerable.Repeat(-1, n).ToArray();
            for (int i = n - 1; i >= 0; i--)
            {
                int p = e.Parent[i];
                // Bản ghi gốc của MFT có cha là chính nó; mục mồ côi (cha đã xoá) bị bỏ.
                if (!e.Used[i] || i == root || p < 0 || p >= n || p == i || !e.Used[p] || !e.IsDir[p]) continue;
                Next[i] = First[p];
                First[p] = i;
            }
            // Thứ tự theo chiều rộng từ gốc, rồi cộng ngược từ lá lên: không đệ quy, không lặp vòng.
            var order = new List<int> { root };
            for (int k = 0; k < order.Count; k++)
                for (int c = First[order[k]]; c >= 0; c = Next[c]) order.Add(c);
            Total = new long[n];
            foreach (var i in order) Total[i] = e.Size[i];
            for (int k = order.Count - 1; k > 0; k--) Total[e.Parent[order[k]]] += Total[order[k]];
        }

        public int Parent(int i) => E.Parent[i];

        public IEnumerable<int> Children(int i)
        {
            for (int c = First[i]; c >= 0; c = Next[c]) yield return c;
        }

        public string PathOf(int i)
        {
            var parts = new List<string>();
            for (; i != Root && i >= 0; i = E.Parent[i]) parts.Add(E.Name[i]);
            parts.Reverse();
            return parts.Count == 0 ? RootPath : Path.Combine(RootPath, Path.Combine(parts.ToArray()));
        }
    }
}
