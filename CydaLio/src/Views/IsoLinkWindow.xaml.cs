using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace CydaLio.Views
{
    /// <summary>
    /// One download entry. Urls holds one or more sources, and Chk is bound two-way to the row's
    /// checkbox.
    /// </summary>
    public class IsoLink
    {
        public string Name { get; set; }
        public string Size { get; set; }
        public string Note { get; set; }
        public string Sha { get; set; }          // mã hash (rỗng nếu không có)
        public string File { get; set; }         // tên file đích khi tải (link không đuôi)
        public string Kind { get; set; }         // "windows" hoặc "winpe"
        public string Group { get; set; }
        public bool Chk { get; set; }
        public List<string> Urls = new List<string>();
    }
    /// <summary>Cửa sổ "ISO có sẵn": lấy link 1 lần từ links.json, giám đốc tick chọn ISO cần tải.</summary>
    public partial class IsoListWindow : Window
    {
        private readonly Action<List<IsoLink>> onGet;
        private bool loaded;
        private bool allowClose;
        /// <summary>
        /// Closing only hides the window unless allowClose is set, so this is the one way to really
        /// close it.
        /// </summary>
        public void ForceClose() { allowClose = true; Close(); }

        public IsoListWindow(Action<List<IsoLink>> onGet)
        {
            InitializeComponent();
            this.onGet = onGet;
            LvLinks.ItemsSource = all;
            // Gom theo nhóm Windows / WinPE trong cùng một bảng
            CollectionViewSource.GetDefaultView(all).GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            // Bấm X -> ẩn đi (giữ cache) để lần sau mở nhanh
            Closing += (s, e) => { if (!allowClose) { e.Cancel = true; Hide(); } };
        }

        private readonly ObservableCollection<IsoLink> all = new ObservableCollection<IsoLink>();

        /// <summary>Mở cửa sổ; lần đầu mới lấy danh sách từ mạng.</summary>
        public void Open()
        {
            // loaded is set before LoadLinks runs. ShowLinks sets it back to false when unlocking
            // is cancelled, so the next Open asks again.
            if (!loaded)
            {
                string prefetched;
                if (!AskFirst(out prefetched)) return; // hủy ô mật khẩu -> chưa mở cửa sổ nào
                loaded = true;
                LoadLinks(prefetched);
            }
            if (!IsVisible) Show();
            Activate();
        }

        /// <summary>Lần mở đầu tiên của phiên: nếu danh sách bị khóa mật khẩu thì hỏi TRƯỚC
        /// (và đồng thời tải về luôn - nhập xong là thấy ngay, khỏi nhập lần hai sau khi bảng mở).
        /// Trả về false nếu giám đốc hủy, khỏi mở cửa sổ.</summary>
        private bool AskFirst(out string prefetched)
        {
            prefetched = null;
            // With a session password already known, the later ShowLinks/Unlock path decrypts with
            // it and no dialog is shown here.
            if (IsoLock.SessionPassword != null) return true;

            // Đọc bản cache links.json nếu có
            Dictionary<string, object> cacheRoot = null;
            try
            {
                var cachePath = SetupDirs.LinksCache;
                if (System.IO.File.Exists(cachePath))
                    cacheRoot = Core.JsonLite.ParseDict(System.IO.File.ReadAllText(cachePath, System.Text.Encoding.UTF8));
            }
            catch { }
            // An unreadable or missing cache gives a null cacheRoot and falls through to the
            // password dialog. Only a readable, unlocked cache skips it.
            if (cacheRoot != null && !IsoLock.IsLocked(cacheRoot)) return true; // file đang không bị khóa

            string fresh = null; // danh sách mới tải về, dùng lại ngay không cần tải lần hai
            var dlg = new IsoPasswordDialog(null, pass =>
            {
                // The cache check comes first, so a correct password needs no download. In that
                // case fresh stays null and LoadLinks fetches again.
                if (cacheRoot != null && IsoLock.Decrypt(cacheRoot, pass) != null) return null; // đúng từ cache
                string updated;
                var json = DlEngine.FetchLinks(SetupDirs.LinksCache, out updated);
                if (json == null) return "Không tải được danh sách ISO (kiểm tra Internet).";
                var r = Core.JsonLite.ParseDict(json);
                if (r == null) return "File links.json lỗi.";
                // An unlocked fresh list is accepted with any password. The password is still
                // stored as the session password below.
                if (!IsoLock.IsLocked(r) || IsoLock.Decrypt(r, pass) != null)
                {
                    fresh = json; // xong việc kiểm tra ngay lúc xác thực - nhập xong mở bảng là có link
                    return null;
                }
                return "Sai mật khẩu.";
            }) { Owner = Owner };
            if (dlg.ShowDialog() != true) return false;
            IsoLock.SessionPassword = dlg.Password;
            prefetched = fresh; // null nếu cache dùng được -> tải lại bình thường
            return true;
        }

        private void LoadLinks(string prefetched = null)
        {
            all.Clear();
            LblTitle.Text = "ISO CÓ SẴN (đang tải danh sách...)";
            // A prefetched list is shown at once on the UI thread. Otherwise the fetch runs on a
            // background thread and ShowLinks is posted back.
            if (prefetched != null) { ShowLinks(prefetched); return; }
            string cachePath = SetupDirs.LinksCache;
            var t = new Thread(() =>
            {
                string updated;
                var json = DlEngine.FetchLinks(cachePath, out updated);
                try { Dispatcher.BeginInvoke(new Action(() => ShowLinks(json))); } catch { }
            })
            { IsBackground = true };
            t.Start();
        }

        private void ShowLinks(string json)
        {
            if (json == null)
            {
                LblTitle.Text = "ISO CÓ SẴN  -  không tải được danh sách (kiểm tra Internet)";
                return;
            }
            List<IsoLink> win, pe;
            try
            {
                var root = Core.JsonLite.ParseDict(json);
                if (root == null) throw new Exception("không đọc được nội dung");
                // File links.json có thể bị khóa mật khẩu
                if (IsoLock.IsLocked(root))
                {
                    json = Unlock(root);
                    // A cancelled password prompt hides the window and clears loaded, so the next
                    // Open starts the password flow again.
                    if (json == null) { loaded = false; LblTitle.Text = "ISO CÓ SẴN"; Hide(); return; }
                }
                // Parse reads the decrypted JSON again for each key. An unlocked root is parsed
                // from the original text.
                win = Parse(json, "windows");
                pe = Parse(json, "winpe");
            }
            catch (Exception ex)
            {
                LblTitle.Text = "ISO CÓ SẴN  -  file links.json lỗi: " + ex.Message;
                return;
            }
            foreach (var x in win) all.Add(x);
            foreach (var x in pe) all.Add(x);
            LblTitle.Text = "ISO CÓ SẴN  (" + (win.Count + pe.Count) + " mục)";
        }

        /// <summary>Hỏi mật khẩu và giải mã. Giữ mật khẩu dùng được trong phiên để mở lần sau khỏi hỏi.</summary>
        private string Unlock(Dictionary<string, object> root)
        {
            string error = null;
            if (IsoLock.SessionPassword != null)
            {
                var json = IsoLock.Decrypt(root, IsoLock.SessionPassword);
                if (json != null) return json;
                // A stored password that no longer opens the data is dropped, and the prompt opens
                // with this notice.
                IsoLock.SessionPassword = null; // mật khẩu mới đã đổi -> hỏi lại
                error = "Mật khẩu đã được đổi, vui lòng nhập mật khẩu mới.";
            }
            while (true)
            {
                var dlg = new IsoPasswordDialog(error, null) { Owner = this };
                if (dlg.ShowDialog() != true) return null;
                var json = IsoLock.Decrypt(root, dlg.Password);
                if (json != null) { IsoLock.SessionPassword = dlg.Password; return json; }
                error = "Sai mật khẩu.";
            }
        }

        private static List<IsoLink> Parse(string json, string key)
        {
            var list = new List<IsoLink>();
            var root = Core.JsonLite.ParseDict(json);
            object arrO;
            if (root == null || !root.TryGetValue(key, out arrO)) return list;
            var arr = arrO as System.Collections.IEnumerable;
            if (arr == null) return list;
            foreach (var o in arr)
            {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                var it = new IsoLink
                {
                    Name = S(d, "name"),
                    Size = S(d, "size"),
                    Note = S(d, "note"),
                    Sha = S(d, "hash") != "" ? S(d, "hash") : S(d, "sha256"),
                    File = S(d, "file"),
                    Kind = key,
                    Group = key == "windows" ? "ISO Windows" : "ISO WinPE",
                };
                object u;
                // A "urls" array is preferred and blank entries are dropped. A single "url" is
                // used only when "urls" is absent or not a non-string collection.
                if (d.TryGetValue("urls", out u) && u is System.Collections.IEnumerable && !(u is string))
                {
                    foreach (var x in (System.Collections.IEnumerable)u)
                        if (x != null && x.ToString().Trim() != "") it.Urls.Add(x.ToString().Trim());
                }
                else if (d.TryGetValue("url", out u) && u != null) it.Urls.Add(u.ToString().Trim());
                // Entries without a name or any URL are skipped without notice.
                if (it.Name != "" && it.Urls.Count > 0) list.Add(it);
            }
            return list;
        }

        private static string S(Dictionary<string, object> d, string k)
        { object v; return d.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }

        private List<IsoLink> Picked()
        {
            // Checked rows take priority. The highlighted selection is used only when nothing is
            // checked, and it may be empty.
            var sel = all.Where(x => x.Chk).ToList();
            if (sel.Count == 0)
                foreach (var it in LvLinks.SelectedItems)
                {
                    var link = it as IsoLink;
                    if (link != null) sel.Add(link);
                }
            return sel;
        }

        private void BtnGet_Click(object sender, RoutedEventArgs e)
        {
            var sel = Picked();
            // The window is hidden before the callback, so the handler runs with the list out of
            // sight even when sel is empty.
            Hide();
            onGet(sel);
        }

        private void LvLinks_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var sel = Picked();
            Hide(); // bấm dòng = lấy luôn
            onGet(sel);
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => LoadLinks();
    }
}
