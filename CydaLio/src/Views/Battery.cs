/*
 * Runs powercfg to write a battery report as XML to a temp file, loads it, and turns it into
 * battery identity fields, a time-sorted list of recent usage entries and a list of daily history
 * records. Load drives the whole flow: it clears any old file, runs the tool, hands the document
 * to Parse, and deletes the file afterwards whether or not parsing succeeded. Sessions then groups
 * consecutive entries of one power source into sessions, newest first. BatFmt turns durations,
 * percentages, capacities and entry types into display text. BatteryChart draws the recent entries
 * as a percentage line over shaded charging and sleep bands, with a hover readout.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;
using Wpf.Ui.Controls;


namespace CydaLio.Views;

/// <summary>
/// Báo cáo pin. Không có API .NET cho thời gian dùng nên lấy từ
/// powercfg /batteryreport rồi đọc XML (Recent Usage + Usage History).
/// </summary>
internal sealed class BatReport
{
    /// <summary>
    /// String fields start as empty strings rather than null; Error is set only when loading or
    /// parsing fails.
    /// </summary>
    public string Name = "", Manufacturer = "", Serial = "", Chemistry = "";
    public string? Error;
    /// <summary>
    /// Capacities stay 0 when the Battery element or the value is missing, since Num maps empty or
    /// unparsable text to 0.
    /// </summary>
    public double Design, FullCap;
    public int Cycles;
    public List<BatEntry> Recent = new();
    public List<BatDay> Days = new();

    public static BatReport Load()
    {
        BatReport r = new();
        // The same temp file name is reused on every call, so a leftover file is deleted first;
        // otherwise a stale report could be read if powercfg wrote nothing new.
        string xml = Path.Combine(Path.GetTempPath(), "CydaLio_battery.xml");
        try
        {
            if (File.Exists(xml)) File.Delete(xml);
            // Both output streams are redirected so the tool's own messages can be put into the
            // error text when no file appears.
            ProcessStartInfo psi = new("powercfg", "/batteryreport /xml /output \"" + xml + "\"") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            string o;
            // Output is read fully before waiting, and the wait is capped at 60 seconds.
            using (var pp = System.Diagnostics.Process.Start(psi)!) { o = pp.StandardOutput.ReadToEnd() + pp.StandardError.ReadToEnd(); pp.WaitForExit(60000); }
            // Success is judged by whether the file exists, not by exit code; trimmed tool output
            // is appended in parentheses when non-empty, otherwise a hint that the machine may
            // have no battery.
            if (!File.Exists(xml)) { r.Error = "Windows không tạo được báo cáo pin. " + (o.Trim() != "" ? "(" + o.Trim() + ")" : "Máy có thể không có pin."); return r; }
            r.Parse(XDocument.Load(xml));
        }
        catch (Exception ex) { r.Error = "Không đọc được báo cáo pin: " + ex.Message; }
        finally { try { if (File.Exists(xml)) File.Delete(xml); } catch { } }
        return r;
    }

    /// <summary>
    /// Tries each name in turn, first as an attribute and then as a child element, matching local
    /// names case-insensitively so namespaces and casing do not matter; the first hit is returned
    /// trimmed. Returns "" when nothing matches, which the other helpers treat as absent. For
    /// example, A(e, "Ac", "AC", "IsAc") returns whichever of those appears first in that order.
    /// </summary>
    static string A(XElement e, params string[] names)
    {
        foreach (string n in names)
        {
            XAttribute? a = e.Attributes().FirstOrDefault(x => x.Name.LocalName.Equals(n, StringComparison.OrdinalIgnoreCase));
            if (a != null) return a.Value.Trim();
            XElement? c = e.Elements().FirstOrDefault(x => x.Name.LocalName.Equals(n, StringComparison.OrdinalIgnoreCase));
            if (c != null) return c.Value.Trim();
        }
        return "";
    }
    /// <summary>
    /// Invariant culture means "12.5" reads as 12.5 whatever the system locale.
    /// </summary>
    static double Num(string s) => double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double v) ? v : 0;
    /// <summary>
    /// Prefers the local timestamp text, converting a value marked UTC to local; otherwise parses
    /// the UTC text with RoundtripKind and converts it to local unless already local. Returns null
    /// when both are empty or unreadable, and callers skip such entries.
    /// </summary>
    static DateTime? Time(string local, string utc)
    {
        if (local != "" && DateTime.TryParse(local, CultureInfo.InvariantCulture, DateTimeStyles.None, out var a)) return a.Kind == DateTimeKind.Utc ? a.ToLocalTime() : a;
        if (utc != "" && DateTime.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var b)) return b.Kind == DateTimeKind.Local ? b : b.ToLocalTime();
        return null;
    }
    /// <summary>
    /// Tries XML duration syntax first ("PT1H30M" gives 1h30m), then plain TimeSpan text such as
    /// "01:30:00"; empty or unreadable text gives null.
    /// </summary>
    static TimeSpan? Dur(string s)
    {
        if (s == "") return null;
        try { return XmlConvert.ToTimeSpan(s); } catch { }
        return TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out var t) ? t : null;
    }

    internal void Parse(XDocument doc)
    {
        var bat = doc.Descendants().FirstOrDefault(x => x.Name.LocalName == "Battery");
        // Without a Battery element, parsing stops with an error only if there are also no
        // UsageEntry elements; otherwise identity fields stay empty and usage is still read.
        if (bat != null)
        {
            Name = A(bat, "Id"); Manufacturer = A(bat, "Manufacturer"); Serial = A(bat, "SerialNumber"); Chemistry = A(bat, "Chemistry");
            Design = Num(A(bat, "DesignCapacity")); FullCap = Num(A(bat, "FullChargeCapacity")); Cycles = (int)Num(A(bat, "CycleCount"));
        }
        else if (!doc.Descendants().Any(x => x.Name.LocalName == "UsageEntry")) { Error = "Không phát hiện pin trên máy này."; return; }

        foreach (var e in doc.Descendants().Where(x => x.Name.LocalName == "UsageEntry"))
        {
            DateTime? t = Time(A(e, "LocalTimestamp", "LocalStartDate"), A(e, "Timestamp", "StartDate"));
            if (t == null) continue;
            // AC is true only for "1", "true" or "ac" in any case; a missing value counts as
            // battery.
            string ac = A(e, "Ac", "AC", "IsAc").ToLowerInvariant();
            Recent.Add(new BatEntry { Time = t.Value, Dur = Dur(A(e, "Duration")) ?? TimeSpan.Zero, Ac = ac == "1" || ac == "true" || ac == "ac", Type = A(e, "EntryType", "Type"), Charge = Num(A(e, "ChargeCapacity")), Full = Num(A(e, "FullChargeCapacity")) });
        }
        // Sorting must come before the next loop, which caps each duration by the gap to the
        // following entry, and before Sessions, which walks entries in order.
        Recent.Sort((a, b) => a.Time.CompareTo(b.Time));
        for (int i = 0; i < Recent.Count; i++)
        {
            var e = Recent[i];
            // Report entries only mark when the report was made, so they carry no duration.
            if (e.IsReport) { e.Dur = TimeSpan.Zero; continue; }
            // Thời lượng không thể dài hơn khoảng cách tới mốc tiếp theo
            TimeSpan gap = (i + 1 < Recent.Count ? Recent[i + 1].Time : DateTime.Now) - e.Time;
            if (gap < TimeSpan.Zero) gap = TimeSpan.Zero;
            // A stated duration is kept only if positive and shorter than the gap; otherwise the
            // gap is used. Example: an entry at 10:00 stating 2h with the next at 11:00 gets 1h,
            // as does one with no duration. The last entry runs up to now.
            e.Dur = e.Dur > TimeSpan.Zero && e.Dur < gap ? e.Dur : gap;
        }

        // Records are keyed by start time, so elements whose local name ends in HistoryEntry and
        // share a start are merged into one day.
        var days = new Dictionary<DateTime, BatDay>();
        foreach (var e in doc.Descendants().Where(x => x.Name.LocalName.EndsWith("HistoryEntry")))
        {
            DateTime? s = Time(A(e, "LocalStartDate"), A(e, "StartDate"));
            if (s == null) continue;
            if (!days.TryGetValue(s.Value, out var day)) { day = new BatDay { Start = s.Value, End = s.Value }; days[s.Value] = day; }
            DateTime? en = Time(A(e, "LocalEndDate"), A(e, "EndDate"));
            // End takes the last readable value seen, while each duration keeps the first non-null
            // value and each capacity the first positive one.
            if (en != null) day.End = en.Value;
            day.ActiveAc = day.ActiveAc ?? Dur(A(e, "ActiveAcTime"));
            day.ActiveDc = day.ActiveDc ?? Dur(A(e, "ActiveDcTime"));
            day.CsAc = day.CsAc ?? Dur(A(e, "CsAcTime"));
            day.CsDc = day.CsDc ?? Dur(A(e, "CsDcTime"));
            if (day.Full <= 0) day.Full = Num(A(e, "FullChargeCapacity"));
            if (day.Design <= 0) day.Design = Num(A(e, "DesignCapacity"));
        }
        // Days are ordered newest first.
        Days = days.Values.OrderByDescending(x => x.Start).ToList();
    }

    /// <summary>Gộp các mốc dùng pin / cắm sạc liên tục thành phiên, mới nhất ở trên.</summary>
    public List<BatSession> Sessions(bool ac)
    {
        // Opens a session at an entry whose Ac matches the requested source and closes it at the
        // next entry of the other source, whose time and reading become the session's end.
        List<BatSession> sessions = new();
        BatSession? cur = null;
        for (int i = 0; i < Recent.Count; i++)
        {
            var e = Recent[i];
            if (e.Ac == ac)
            {
                cur ??= new BatSession { Start = e.Time, StartPct = e.Pct };
                if (!e.IsReport)
                {
                    // Time goes to Active or Idle by the entry's IsActive flag; report entries add
                    // no time.
                    if (e.IsActive) cur.Active += e.Dur; else cur.Idle += e.Dur;
                    // Tổng hao hụt - từ mốc này tới mốc sau
                    var next = i + 1 < Recent.Count ? Recent[i + 1] : null;
                    if (next != null && e.Pct >= 0 && next.Pct >= 0)
                    {
                        // The change is measured from this entry to the next, even when the next
                        // belongs to the other source; charging counts a rise, battery a fall.
                        // Example: on battery at 80% then 65% adds 15 to the drop; a change the
                        // wrong way is ignored, and both readings must be non-negative.
                        double drop = ac ? next.Pct - e.Pct : e.Pct - next.Pct;
                        if (drop > 0) { if (e.IsActive) cur.ActiveDrop += drop; else cur.IdleDrop += drop; }
                    }
                }
                // While the session lasts, its end moves to this entry's time plus its capped
                // duration.
                cur.End = e.Time + e.Dur;
                if (e.Pct >= 0) cur.EndPct = e.Pct;
                // A session that opened without a reading takes the first later one.
                if (cur.StartPct < 0) cur.StartPct = e.Pct;
                // The final entry has no later entry to close its session, so it is marked
                // ongoing.
                if (i == Recent.Count - 1) { cur.Ongoing = true; sessions.Add(cur); cur = null; }//—— Còn đang Dùng ——
            }
            else if (cur != null)
            {
                cur.End = e.Time;
                if (e.Pct >= 0) cur.EndPct = e.Pct;
                sessions.Add(cur);
                cur = null;
            }
        }
        // Sessions under one minute are dropped, then the chronological list is reversed so the
        // newest comes first.
        sessions.RemoveAll(s => s.Total.TotalMinutes < 1);
        sessions.Reverse();
        return sessions;
    }
}

internal static class BatFmt
{
    /// <summary>
    /// Under a minute shows seconds, under an hour whole minutes, otherwise whole hours and
    /// two-digit minutes; 90 minutes gives "1 giờ 30 phút".
    /// </summary>
    public static string Dur(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        if (t.TotalMinutes < 1) return t.Seconds + " giây";
        if (t.TotalHours < 1) return ((int)t.TotalMinutes) + " phút";
        return ((int)t.TotalHours) + " giờ " + t.Minutes.ToString("00") + " phút";
    }
    public static string Dur(TimeSpan? t) => t == null ? "-" : Dur(t.Value);
    public static string Pct(double p) => p < 0 ? "-" : p.ToString("0") + "%";
    public static string Time(DateTime t) => t.ToString("dd/MM  HH:mm");
    /// <summary>
    /// The negated test also sends NaN to "-"; milliwatt-hours are divided by 1000 and shown to one
    /// decimal, so 45000 gives 45.0 Wh.
    /// </summary>
    public static string Wh(double mwh) => !(mwh > 0) ? "-" : (mwh / 1000).ToString("0.0") + " Wh";
    public static string State(BatEntry e)
    {
        // Exact "active" is checked first, then substrings in order, so a type containing both
        // "suspend" and "standby" shows as sleep; unknown types are shown as given, empty ones as
        // "-".
        string t = e.Type.ToLowerInvariant();
        if (t == "active") return "Đang sử dụng";
        if (t.Contains("suspend")) return "Ngủ (Sleep)";
        if (t.Contains("connectedstandby") || t.Contains("standby")) return "Chờ - màn hình tắt";
        if (t.Contains("hibernat")) return "Ngủ đông";
        if (t.Contains("report")) return "Thời điểm tạo báo cáo";
        return e.Type == "" ? "-" : e.Type;
    }
}

/// <summary>Biểu đồ % pin theo thời gian, nền tô theo lúc cắm sạc / ngủ.</summary>
public class BatteryChart : FrameworkElement
{
    static readonly Color AcBg = Color.FromRgb(220, 252, 231);
    static readonly Color SleepBg = Color.FromRgb(237, 240, 245);
    static readonly Color LineC = Color.FromRgb(29, 78, 216);
    static readonly Color GridC = Color.FromRgb(226, 232, 240);
    static readonly Color TextC = Color.FromRgb(100, 116, 139);
    static readonly Color BorderC = Color.FromRgb(203, 213, 225);
    /// <summary>
    /// Theme brushes come from application resources at render time, so a running Application
    /// defining these keys is needed.
    /// </summary>
    static Brush T(string key) => (Brush)Application.Current.FindResource(key);
    List<BatEntry> data = new();
    DateTime t0, t1;
    /// <summary>
    /// -1 lies left of the plot area, so no hover readout is drawn.
    /// </summary>
    double hoverX = -1;

    public BatteryChart()
    {
        ClipToBounds = true;
        MouseMove += (s, e) => { hoverX = e.GetPosition(this).X; InvalidateVisual(); };
        MouseLeave += (s, e) => { hoverX = -1; InvalidateVisual(); };
    }

    internal void SetData(List<BatEntry> d)
    {
        // Entries without a reading (negative Pct) are dropped before sorting. The time range runs
        // from the first entry to the end of the last entry's duration; a non-positive span is
        // widened to one hour so X never divides by zero.
        data = d.Where(x => x.Pct >= 0).OrderBy(x => x.Time).ToList();
        if (data.Count > 0)
        {
            t0 = data[0].Time;
            t1 = data[^1].Time + data[^1].Dur;
            if (t1 <= t0) t1 = t0.AddHours(1);
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Margins leave room for percent labels at left, the legend above and hour labels below; width
    /// and height never fall under 10.
    /// </summary>
    Rect Area => new(44, 30, Math.Max(10, ActualWidth - 60), Math.Max(10, ActualHeight - 62));
    /// <summary>
    /// Linear mapping: in a 10-hour range, a time 5 hours in lands mid-width.
    /// </summary>
    double X(DateTime t, Rect a) => a.Left + (t - t0).TotalSeconds / (t1 - t0).TotalSeconds * a.Width;
    /// <summary>
    /// 0% sits on the bottom edge, 100% on the top.
    /// </summary>
    double Y(double p, Rect a) => a.Bottom - p / 100 * a.Height;

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(T("CardBackgroundFillColorDefaultBrush"), null, new Rect(0, 0, ActualWidth, ActualHeight));
        Rect a = Area;
        if (data.Count < 2)
        {
            FormattedText f = Txt("Chưa có đủ dữ liệu để vẽ biểu đồ", 12, TextC);
            dc.DrawText(f, new Point((ActualWidth - f.Width) / 2, (ActualHeight - f.Height) / 2));
            return;
        }

        // Vệt nền - cắm sạc / ngủ; lúc đang dùng pin để trống
        for (int i = 0; i < data.Count; i++)
        {
            // Each band runs from its entry to the next, the last one to t1. Charging entries get
            // the AC band, battery entries that are neither active nor report get the sleep band,
            // active battery time stays unshaded; bands are at least 1 px wide.
            DateTime s = data[i].Time, n = i + 1 < data.Count ? data[i + 1].Time : t1;
            Color? c = data[i].Ac ? AcBg : (data[i].IsActive || data[i].IsReport ? (Color?)null : SleepBg);
            if (c != null)
            {
                double x1 = X(s, a), x2 = X(n, a);
                dc.DrawRectangle(B(c.Value), null, new Rect(x1, a.Top, Math.Max(1, x2 - x1), a.Height));
            }
        }
        // Lưới ngang theo %
        for (int p = 0; p <= 100; p += 25)
        {
            double y = Y(p, a);
            dc.DrawLine(P(GridC), new Point(a.Left, y), new Point(a.Right, y));
            FormattedText f = Txt(p + "%", 11, TextC);
            dc.DrawText(f, new Point(a.Left - f.Width - 6, y - f.Height / 2));
        }
        // Lưới dọc theo giờ
        double span = (t1 - t0).TotalHours;
        // Up to 12 hours uses 2-hour lines, up to 36 hours 6, up to 96 hours 12, beyond that 24.
        int step = span <= 12 ? 2 : span <= 36 ? 6 : span <= 96 ? 12 : 24;
        // The first line is t0's hour rounded down to a multiple of the step, plus one step: t0 at
        // 13:40 with step 6 starts at 18:00. Midnight lines show the date in bold.
        for (DateTime h = new DateTime(t0.Year, t0.Month, t0.Day, t0.Hour - t0.Hour % step, 0, 0).AddHours(step); h < t1; h = h.AddHours(step))
        {
            double x = X(h, a);
            dc.DrawLine(P(GridC, 1, DashStyles.Dot), new Point(x, a.Top), new Point(x, a.Bottom));
            string label = h.Hour == 0 ? h.ToString("dd/MM") : h.ToString("HH:mm");
            FormattedText f = Txt(label, 11, TextC, h.Hour == 0);
            dc.DrawText(f, new Point(x - f.Width / 2, a.Bottom + 4));
        }
        // Đường % pin
        StreamGeometry g = new();
        using (StreamGeometryContext c = g.Open())
        {
            c.BeginFigure(new Point(X(data[0].Time, a), Y(data[0].Pct, a)), false, false);
            for (int i = 1; i < data.Count; i++) c.LineTo(new Point(X(data[i].Time, a), Y(data[i].Pct, a)), true, false);
        }
        g.Freeze();
        dc.DrawGeometry(null, P(LineC, 2), g);
        dc.DrawRectangle(null, P(BorderC), a);

        // Chú giải
        double lx = a.Left;
        lx = Legend(dc, lx, AcBg, "Cắm sạc"); lx = Legend(dc, lx, SleepBg, "Ngủ / chờ (màn hình tắt)"); lx = Legend(dc, lx, Colors.White, "Đang dùng pin");
        dc.DrawLine(P(LineC, 2), new Point(lx, 14), new Point(lx + 18, 14));
        dc.DrawText(Txt("% pin", 11, TextC), new Point(lx + 22, 6));

        // Trỏ chuột
        if (hoverX >= a.Left && hoverX <= a.Right)
        {
            // Converts the pointer x back to a time, takes the last entry at or before it and
            // interpolates toward the next: halfway between 80% and 60% reads 70%. The divisor is
            // at least one second so entries with equal times cannot divide by zero.
            DateTime t = t0 + TimeSpan.FromSeconds((hoverX - a.Left) / a.Width * (t1 - t0).TotalSeconds);
            int idx = data.FindLastIndex(x => x.Time <= t);
            if (idx < 0) idx = 0;
            double p = data[idx].Pct;
            if (idx + 1 < data.Count) { double k = (t - data[idx].Time).TotalSeconds / Math.Max(1, (data[idx + 1].Time - data[idx].Time).TotalSeconds); p = data[idx].Pct + (data[idx + 1].Pct - data[idx].Pct) * k; }
            dc.DrawLine(P(Color.FromRgb(148, 163, 184)), new Point(hoverX, a.Top), new Point(hoverX, a.Bottom));
            string text = t.ToString("dd/MM HH:mm") + "  •  " + p.ToString("0") + "%  •  " + (data[idx].Ac ? "Cắm sạc" : "Dùng pin") + "  •  " + BatFmt.State(data[idx]);
            FormattedText f = Txt(text, 11, Colors.White);
            // The box shifts left when needed to stay inside the plot's right edge.
            double bx = Math.Min(hoverX + 8, a.Right - f.Width - 8);
            Rect box = new(bx, a.Top + 6, f.Width + 10, f.Height + 6);
            dc.DrawRectangle(B(Color.FromRgb(15, 23, 42)), null, box);
            dc.DrawText(f, new Point(box.Left + 5, box.Top + 3));
        }
    }

    double Legend(DrawingContext dc, double x, Color c, string text)
    {
        dc.DrawRectangle(B(c), P(BorderC), new Rect(x, 8, 14, 12));
        FormattedText f = Txt(text, 11, TextC);
        dc.DrawText(f, new Point(x + 18, 6));
        // Returns the x where the next legend item starts, so calls chain left to right.
        return x + 18 + f.Width + 16;
    }

    /// <summary>
    /// Each call builds and freezes a new brush or pen.
    /// </summary>
    static Brush B(Color c) { SolidColorBrush b = new(c); b.Freeze(); return b; }
    static Pen P(Color c, double w = 1, DashStyle? d = null) { Pen p = new(B(c), w); if (d != null) p.DashStyle = d; p.Freeze(); return p; }
    FormattedText Txt(string s, double size, Color c, bool bold = false)
    {
        // Glyphs are laid out with this element's pixel density, so text stays sharp on high-DPI
        // displays.
        return new FormattedText(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            size, B(c), VisualTreeHelper.GetDpi(this).PixelsPerDip);
    }
}
