using System;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CydaLio.Core;
using Wpf.Ui.Controls;

namespace CydaLio.Views;

/// <summary>Mục lịch sử pin: hoặc là sự kiện (dòng <see cref="Type"/>) hoặc là báo cáo.</summary>
internal class BatEntry
{
    public DateTime Time;
    public string Type = "";
    public TimeSpan Dur;
    public bool Ac;
    public double Charge, Full;

    /// <summary>% sạc hiệu lực tại điểm này; -1 nếu không có số liệu.</summary>
    public double Pct => Full > 0 ? Math.Min(100, Math.Max(0, Charge * 100 / Full)) : -1;
    /// <summary>
    /// "inactive" also contains "active", so it must be excluded explicitly.
    /// </summary>
    public bool IsActive { get { string t = Type.ToLowerInvariant(); return t.Contains("active") && !t.Contains("inactive"); } }
    public bool IsReport => Type.IndexOf("Report", StringComparison.OrdinalIgnoreCase) >= 0;
}

/// <summary>Một ngày trong báo cáo pin.</summary>
internal class BatDay
{
    public DateTime Start, End;
    public TimeSpan? ActiveAc, ActiveDc, CsAc, CsDc;
    public double Full, Design;
}

/// <summary>
/// Một phiên dùng pin: thời gian hoạt động / nghỉ và mức tụt % tương ứng.
/// </summary>
internal class BatSession
{
    public DateTime Start, End;
    public TimeSpan Total => End - Start;
    public TimeSpan Active, Idle;
    /// <summary>
    /// -1 marks an unknown percentage, the same sentinel Pct uses.
    /// </summary>
    public double StartPct = -1, EndPct = -1, ActiveDrop, IdleDrop;
    /// <summary>Phiên vẫn còn đang chạy pin ngay lúc quét.</summary>
    public bool Ongoing;
}
