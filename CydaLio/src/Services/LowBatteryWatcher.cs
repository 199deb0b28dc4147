using System.Windows.Threading;
using CydaLio.Core;

namespace CydaLio.Services;

/// <summary>
/// Theo dõi pin suốt lúc CydaLio chạy: dưới ngưỡng khi đang dùng pin thì hiện LowBatteryWindow,
/// cắm sạc lại thì báo ChargerConnected(). Gọi Start() một lần trên luồng UI khi ứng dụng khởi động.
/// </summary>
public static class LowBatteryWatcher
{
    const string SettingName = "LowBatteryThreshold";

    /// <summary>Ngưỡng báo pin yếu (%), lưu trong AppSettings; mặc định 25, trong khoảng 5-50.</summary>
    public static int Threshold
    {
        get => int.TryParse(AppSettings.GetString(SettingName), out int v) ? Math.Clamp(v, 5, 50) : 25;
        set => AppSettings.SetString(SettingName, Math.Clamp(value, 5, 50).ToString());
    }

    static DispatcherTimer? timer;
    static LowBatteryWindow? window;
    static bool alerted;

    public static void Start()
    {
        if (timer != null) return;
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        timer.Tick += (_, _) => Check();
        timer.Start();
        Check();
    }

    static void Check()
    {
        try
        {
            if (!PowerInfo.GetSystemPowerStatus(out var st)) return;
            // ACLineStatus 0 = đang dùng pin.
            bool hasBattery = st.HasBattery;
            int pct = st.BatteryLifePercent <= 100 ? st.BatteryLifePercent : -1;
            switch (LowBatteryRule.Decide(hasBattery, st.ACLineStatus == 0, pct, Threshold, ref alerted))
            {
                case LowBatteryRule.Verdict.Alert:
                    if (window == null)
                    {
                        window = new LowBatteryWindow();
                        window.Closed += (_, _) => window = null;
                    }
                    window.ShowAlert(pct);
                    break;
                case LowBatteryRule.Verdict.Charger:
                    window?.ChargerConnected();
                    break;
            }
        }
        catch (Exception ex) { CrashLog.Write(ex, "Theo dõi pin yếu"); }
    }
}

/// <summary>Quy tắc báo pin yếu, tách khỏi cửa sổ: báo một lần mỗi lần xả pin, cắm sạc thì thôi báo.</summary>
internal static class LowBatteryRule
{
    internal enum Verdict { None, Alert, Charger }

    /// <param name="pct">% pin, -1 khi không rõ.</param>
    /// <param name="alerted">Đã báo trong lần xả này chưa (giữ giữa các lần gọi).</param>
    internal static Verdict Decide(bool hasBattery, bool onBattery, int pct, int threshold, ref bool alerted)
    {
        if (!hasBattery) return Verdict.None;
        if (!onBattery)
        {
            if (!alerted) return Verdict.None;
            alerted = false;
            return Verdict.Charger;
        }
        if (pct < 0 || pct >= threshold || alerted) return Verdict.None;
        alerted = true;
        return Verdict.Alert;
    }
}
