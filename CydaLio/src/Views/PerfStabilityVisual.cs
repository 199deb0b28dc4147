using System.Globalization;
using System.Windows;
using System.Windows.Media;
using CydaLio.Services;

namespace CydaLio.Views
{
    /// <summary>
    /// Sân khấu của bài kiểm tra độ ổn định: dòng tiêu đề, ba ô CPU / RAM / GPU (trạng thái, tải đặt
    /// và tải thực) và dải các đoạn tải theo thời lượng. Vẽ bằng OnRender như <see cref="AnimatedStageBar"/>.
    /// </summary>
    public sealed class PerfStabilityVisual : FrameworkElement
    {
        private const double HeaderHeight = 40;
        private const double TileHeight = 92;
        private const double StripHeight = 30;
        private const double FooterHeight = 18;
        private const double Gap = 8;

        /// <summary>
        /// Frozen so these static brushes can be shared by every instance without change tracking.
        /// </summary>
        private static readonly Brush TrackBrush = Freeze(new SolidColorBrush(Color.FromArgb(40, 100, 116, 139)));
        private static readonly Brush FillBrush = Freeze(new LinearGradientBrush(
            Color.FromRgb(2, 132, 199), Color.FromRgb(34, 197, 94), 0));
        private static readonly Pen TilePen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromArgb(70, 100, 116, 139))), 1));
        private static readonly Pen CurrentPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(56, 189, 248))), 2));
        private static readonly Brush ProgressBrush = Freeze(new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)));
        private static readonly Brush SecondaryText = Freeze(new SolidColorBrush(Color.FromRgb(128, 140, 158)));
        private static readonly Typeface Normal = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        private static readonly Typeface Bold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

        /// <summary>
        /// These defaults let OnRender draw an empty plan before any update arrives.
        /// </summary>
        private PerfStabilityConfig _config = new();
        private PerfLiveSnapshot _snap = new();
        private bool _live;

        /// <summary>Xem trước kế hoạch khi chưa chạy (ô theo số liệu nhàn rỗi, chưa có tiến độ).</summary>
        public void UpdatePreviewConfig(PerfStabilityConfig config, PerfLiveSnapshot snapshot)
        {
            // Null arguments become empty objects, so OnRender never sees null.
            _config = config ?? new PerfStabilityConfig();
            _snap = snapshot ?? new PerfLiveSnapshot();
            // In preview mode the current-segment highlight and the running footer stay off, even
            // if the snapshot says it is running.
            _live = false;
            InvalidateVisual();
        }

        /// <summary>Trạng thái mỗi giây trong lúc chạy, hoặc trạng thái cuối sau khi chạy xong.</summary>
        public void UpdateLiveState(PerfStabilityConfig config, PerfLiveSnapshot snapshot)
        {
            _config = config ?? new PerfStabilityConfig();
            _snap = snapshot ?? new PerfLiveSnapshot();
            _live = true;
            InvalidateVisual();
        }

        /// <summary>
        /// A width of 0 leaves the width to the layout. The height is fixed at 40 + 92 + 30 + 18 +
        /// 3 × 8 = 204.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
            => new(0, HeaderHeight + TileHeight + StripHeight + FooterHeight + Gap * 3);

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth;
            // At 40 pixels wide or less, nothing is drawn.
            if (w <= 40) return;
            // PixelsPerDip keeps the text sized correctly for the monitor's DPI.
            double dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            Brush text = TryFindResource("TextFillColorPrimaryBrush") as Brush ?? Brushes.Gray;

            // --- Tiêu đề ---
            DrawText(dc, _snap.StageHeadline, Bold, 14, text, new Point(0, 0), w, dip);
            if (!string.IsNullOrEmpty(_snap.StageSubline))
                DrawText(dc, _snap.StageSubline, Normal, 11.5, SecondaryText, new Point(0, 21), w, dip);

            // --- Ba ô CPU / RAM / GPU ---
            double tileY = HeaderHeight + Gap;
            // The three tiles share the width minus two gaps. At w = 616 each tile is 200 wide,
            // placed at x = 0, 208 and 416.
            double tileW = (w - Gap * 2) / 3;
            PerfGroup[] groups = [PerfGroup.Cpu, PerfGroup.Ram, PerfGroup.Gpu];
            for (int i = 0; i < 3; i++)
                DrawTile(dc, groups[i], new Rect(i * (tileW + Gap), tileY, tileW, TileHeight), text, dip);

            // --- Dải các đoạn (bề rộng theo thời lượng dự định) ---
            double stripY = tileY + TileHeight + Gap;
            var segs = _config.Segments;
            // Negative planned seconds count as 0. The floor of 1 avoids dividing by zero when all
            // segments are 0.
            int totalPlanned = Math.Max(1, segs.Sum(s => Math.Max(0, s.PlannedSeconds)));
            // The 3-pixel gaps are subtracted first. For example, w = 606 with three segments of
            // 60, 120 and 60 s gives usable = 600 and widths of 150, 300 and 150.
            double usable = w - Math.Max(0, segs.Count - 1) * 3;
            double x = 0;
            if (segs.Count == 0)
            {
                dc.DrawRoundedRectangle(TrackBrush, null, new Rect(0, stripY, w, StripHeight), 6, 6);
                DrawText(dc, "Chưa có đoạn nào", Normal, 11, SecondaryText, new Point(8, stripY + 8), w - 16, dip);
            }
            for (int i = 0; i < segs.Count; i++)
            {
                var seg = segs[i];
                // Every segment gets at least 2 pixels, so zero-length segments stay visible.
                // These minimums can push the strip past the right edge.
                double segW = Math.Max(2, usable * Math.Max(0, seg.PlannedSeconds) / totalPlanned);
                var r = new Rect(x, stripY, segW, StripHeight);
                bool current = _live && _snap.IsRunning && i == _snap.CurrentSegmentIndex;
                dc.DrawRoundedRectangle(StateBrush(seg.State), current && !_snap.IsResting ? CurrentPen : TilePen, r, 6, 6);
                // Phần đã chạy của đoạn hiện tại được phủ sáng theo số giây còn lại.
                if (current && !_snap.IsResting && seg.PlannedSeconds > 0)
                {
                    // For example, 120 planned seconds with 30 remaining gives 0.75 filled.
                    double done = Math.Clamp(1.0 - _snap.SegmentRemainingSec / (double)seg.PlannedSeconds, 0, 1);
                    if (done * segW > 2)
                    {
                        // The clip keeps the square fill inside the rounded corners, and the Pop
                        // below removes it.
                        dc.PushClip(new RectangleGeometry(r, 6, 6));
                        dc.DrawRectangle(ProgressBrush, null, new Rect(r.X, r.Y, segW * done, StripHeight));
                        dc.Pop();
                    }
                }
                string label = $"#{seg.SegmentIndex} {string.Join("+", seg.Groups.Select(g => g.ShortName()))}";
                var ft = Make(label, Bold, 11, Brushes.White, dip);
                // The label is drawn only if it fits with 4 pixels to spare on each side.
                // Otherwise it is left out, not trimmed.
                if (ft.Width + 8 <= segW)
                    dc.DrawText(ft, new Point(r.X + (segW - ft.Width) / 2, r.Y + (StripHeight - ft.Height) / 2));
                x += segW + 3;
            }

            // --- Chân: thời gian ---
            double footY = stripY + StripHeight + Gap;
            string foot = _live && _snap.IsRunning
                ? $"Đã chạy {Fmt(_snap.TotalElapsedSec)} · Còn lại {Fmt(_snap.TotalRemainingSec)}{(_snap.IsResting ? $" · Nghỉ {_snap.SegmentRemainingSec}s" : "")}"
                : $"{_config.GetModeDisplayName()} · {segs.Count} đoạn · {Fmt(_config.GetTotalSessionSecondsWithRest())} (gồm nghỉ {_config.RestSeconds}s giữa các đoạn)";
            DrawText(dc, foot, Normal, 11, SecondaryText, new Point(0, footY), w, dip);
        }

        private void DrawTile(DrawingContext dc, PerfGroup group, Rect r, Brush text, double dip)
        {
            // Any group other than Cpu and Ram is treated as GPU, here and below.
            var state = group switch
            {
                PerfGroup.Cpu => _snap.CpuState,
                PerfGroup.Ram => _snap.RamState,
                _ => _snap.GpuState
            };
            dc.DrawRoundedRectangle(TintBrush(state), TilePen, r, 8, 8);

            double pad = 10, inner = r.Width - pad * 2;
            // A tile this narrow gets only its background.
            if (inner <= 20) return;
            DrawText(dc, group.FullName(), Bold, 12.5, text, new Point(r.X + pad, r.Y + 8), inner * 0.62, dip);
            var stateText = Make(StateLabel(state), Bold, 11, StateBrush(state), dip);
            // The name gets 62% of the width. The state label is drawn only if it fits in the
            // remaining 38%.
            if (stateText.Width < inner * 0.38)
                dc.DrawText(stateText, new Point(r.Right - pad - stateText.Width, r.Y + 9));

            var (target, actual, detail) = group switch
            {
                PerfGroup.Cpu => (_snap.CpuTargetPct, _snap.CpuActualPct,
                    $"{_snap.CpuGhz:0.00} GHz · {Temp(_snap.CpuTempC)} · {_snap.CpuActiveThreads} luồng tải"),
                PerfGroup.Ram => (_snap.RamTargetPct, _snap.RamActualPct,
                    $"Giữ {_snap.RamHeldGb:0.0} GB · Dùng {_snap.RamUsedGb:0.0}/{_snap.RamTotalGb:0.0} GB"),
                _ => (_snap.GpuTargetPct, _snap.GpuActualPct,
                    $"{_snap.GpuShortName} · {_snap.GpuCoreClockMhz} MHz · {Temp(_snap.GpuTempC)}")
            };
            DrawText(dc, $"Đặt {target}% · Thực tế {actual:0.0}%", Normal, 11.5, text, new Point(r.X + pad, r.Y + 30), inner, dip);
            DrawText(dc, detail, Normal, 11, SecondaryText, new Point(r.X + pad, r.Y + 49), inner, dip);

            // Thanh tải thực tế, cùng kiểu AnimatedStageBar (rãnh + phần tô bo tròn).
            var bar = new Rect(r.X + pad, r.Bottom - 16, inner, 6);
            dc.DrawRoundedRectangle(TrackBrush, null, bar, 3, 3);
            // Actual load is clamped to 0–100%, so the bar never overflows its track.
            double fill = bar.Width * Math.Clamp(actual / 100.0, 0, 1);
            if (fill > 2)
                dc.DrawRoundedRectangle(FillBrush, null, new Rect(bar.X, bar.Y, fill, bar.Height), 3, 3);
        }

        private static string StateLabel(PerfModuleState s) => s switch
        {
            PerfModuleState.Queued => "Chờ",
            PerfModuleState.Running => "Đang chạy",
            PerfModuleState.Resting => "Nghỉ",
            PerfModuleState.Completed => "Hoàn thành",
            PerfModuleState.Faulted => "Sự cố",
            PerfModuleState.StoppedEarly => "Dừng sớm",
            _ => "Không chạy"
        };

        private static readonly Brush QueuedBrush = Freeze(new SolidColorBrush(Color.FromRgb(100, 116, 139)));
        private static readonly Brush RunningBrush = Freeze(new SolidColorBrush(Color.FromRgb(2, 132, 199)));
        private static readonly Brush RestingBrush = Freeze(new SolidColorBrush(Color.FromRgb(245, 158, 11)));
        private static readonly Brush CompletedBrush = Freeze(new SolidColorBrush(Color.FromRgb(16, 185, 129)));
        private static readonly Brush FaultedBrush = Freeze(new SolidColorBrush(Color.FromRgb(239, 68, 68)));
        private static readonly Brush StoppedBrush = Freeze(new SolidColorBrush(Color.FromRgb(217, 119, 6)));
        private static readonly Brush ExcludedBrush = Freeze(new SolidColorBrush(Color.FromArgb(60, 100, 116, 139)));

        private static Brush StateBrush(PerfModuleState s) => s switch
        {
            PerfModuleState.Queued => QueuedBrush,
            PerfModuleState.Running => RunningBrush,
            PerfModuleState.Resting => RestingBrush,
            PerfModuleState.Completed => CompletedBrush,
            PerfModuleState.Faulted => FaultedBrush,
            PerfModuleState.StoppedEarly => StoppedBrush,
            _ => ExcludedBrush
        };

        /// <summary>
        /// Must stay below the state brushes, because static initializers run in declaration order
        /// and StateBrush would return null otherwise. Each tint is the state colour at alpha 28,
        /// built once for every enum value.
        /// </summary>
        private static readonly Dictionary<PerfModuleState, Brush> Tints = Enum.GetValues<PerfModuleState>()
            .ToDictionary(s => s, s => (Brush)Freeze(new SolidColorBrush(((SolidColorBrush)StateBrush(s)).Color with { A = 28 })));

        private static Brush TintBrush(PerfModuleState s) => Tints[s];

        private static string Temp(double? c) => c.HasValue ? $"{c.Value:0} °C" : "N/A °C";

        /// <summary>
        /// Negative seconds show as 00:00. 125 gives "02:05" and 3725 gives "1:02:05". A day or
        /// more loses the days, since h is the hour component.
        /// </summary>
        private static string Fmt(int sec)
            => TimeSpan.FromSeconds(Math.Max(0, sec)).ToString(sec >= 3600 ? @"h\:mm\:ss" : @"mm\:ss", CultureInfo.InvariantCulture);

        private static FormattedText Make(string s, Typeface face, double size, Brush brush, double dip)
            => new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, size, brush, dip);

        /// <summary>Văn bản một dòng, cắt bằng dấu "…" khi vượt bề rộng.</summary>
        private static void DrawText(DrawingContext dc, string s, Typeface face, double size, Brush brush, Point at, double maxWidth, double dip)
        {
            var ft = Make(s ?? "", face, size, brush, dip);
            // MaxTextWidth must be positive, so zero or negative widths become 1.
            ft.MaxTextWidth = Math.Max(1, maxWidth);
            ft.MaxLineCount = 1;
            ft.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(ft, at);
        }

        private static T Freeze<T>(T f) where T : Freezable
        {
            // A brush that cannot be frozen is returned unfrozen.
            if (f.CanFreeze) f.Freeze();
            return f;
        }
    }
}
