/*
 * Shows the hashes computed for a downloaded file and checks them against a hash typed in earlier.
 * When the window loads, a background thread calls DlEngine.HashAll, sends progress to the bar,
 * and posts the three results back to the UI thread. There each result fills a box, enables its
 * copy button and, if lengths match, gets a match mark. Closing the window sets a flag that
 * HashAll polls as its cancel callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CydaLio.Views
{
    public partial class HashWindow : Window
    {
        private static readonly Brush Good = (Brush)new BrushConverter().ConvertFromString("#00823C");
        private static readonly Brush Bad = (Brush)new BrushConverter().ConvertFromString("#C81E1E");

        /// <summary>
        /// Written by the UI thread on Closing and read by the worker through the cancel lambda, so
        /// it is volatile.
        /// </summary>
        private volatile bool _cancel;
        private readonly TextBox[] _boxes;
        private readonly Button[] _copies;
        private readonly TextBlock[] _marks;
        private readonly string _file;
        private readonly string _expected;

        public HashWindow(string file, string expected)
        {
            InitializeComponent();
            _file = file;
            // A null expected value becomes "", and "" turns off every comparison below.
            _expected = (expected ?? "").Trim();
            _boxes = new[] { Box0, Box1, Box2 };
            _copies = new[] { Copy0, Copy1, Copy2 };
            _marks = new[] { Mark0, Mark1, Mark2 };
            LblFile.Text = "File: " + System.IO.Path.GetFileName(file);
            LblExp.Text = _expected != ""
                ? "Mã đã nhập khi tải (" + DlEngine.HashLabel(_expected) + "): " + _expected
                : "Mẹo: so mã bên dưới với mã trên trang tải để chắc file không bị hỏng / chèn mã độc.";

            Closing += (s, e) => _cancel = true;
            Loaded += (s, e) => StartHash();
        }

        private void StartHash()
        {
            var t = new System.Threading.Thread(() =>
            {
                string[] hs;
                try
                {
                    // The three result slots line up by index with _boxes, _copies and _marks.
                    hs = DlEngine.HashAll(_file, () => _cancel, p =>
                    {
                        // Progress p is scaled to the bar's 0..1000 range and capped, so p =
                        // 0.4567 gives 456 and p = 1.2 gives 1000. Failures of BeginInvoke, for
                        // example once the window is gone, are swallowed.
                        try { Dispatcher.BeginInvoke(new Action(() => Bar.Value = Math.Min(1000, (int)(p * 1000)))); } catch { }
                    });
                }
                catch (Exception ex)
                {
                    try { Dispatcher.BeginInvoke(new Action(() => { foreach (var b in _boxes) b.Text = "Lỗi: " + ex.Message; })); } catch { }
                    return;
                }
                // A null result ends the thread without touching the UI.
                if (hs == null) return;
                try
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Bar.Value = 1000;
                        for (int i = 0; i < 3; i++)
                        {
                            _boxes[i].Text = hs[i];
                            _copies[i].IsEnabled = true;
                            // Only results as long as the typed hash are compared, so a
                            // 64-character hash only marks boxes that also hold 64 characters. The
                            // comparison ignores case.
                            if (_expected != "" && _expected.Length == hs[i].Length)
                            {
                                bool ok = _expected.Equals(hs[i], StringComparison.OrdinalIgnoreCase);
                                _marks[i].Text = ok ? "✔ Khớp mã đã nhập" : "✘ KHÔNG khớp mã đã nhập";
                                _marks[i].Foreground = ok ? Good : Bad;
                            }
                        }
                    }));
                }
                catch { }
            })
            { IsBackground = true };
            t.Start();
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // The sender's position among the copy buttons picks the box to copy. Any other sender
            // gives -1 and does nothing.
            int i = Array.IndexOf(_copies, sender as Button);
            if (i < 0) return;
            try { Clipboard.SetText(_boxes[i].Text); } catch { }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
