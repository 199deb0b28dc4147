/*
 * Opens a game window in auto-play mode and blocks the caller until that window closes. It then
 * returns the window, so its final state (such as AvgFps) can still be read.
 */
using System.Windows;
using System.Windows.Threading;

namespace CydaLio.Services;

/// <summary>Điểm vào mô phỏng: mở cửa sổ Snake / gạch bóng, chạy thật trên UI.</summary>
public static class GameRun
{
    public static SnakeWindow Snake(long ms, Func<bool> stop, Action<TimeSpan> tick)
    {
        var w = new SnakeWindow(true, ms, stop, tick);
        RunModal(w);
        return w;
    }

    public static BreakoutWindow Breakout(long ms, Func<bool> stop, Action<TimeSpan> tick)
    {
        var w = new BreakoutWindow(true, ms, stop, tick);
        RunModal(w);
        return w;
    }

    /// <summary>
    /// A nested dispatcher frame keeps UI messages pumping while waiting. The Closed handler ends
    /// the frame, which lets PushFrame return.
    /// </summary>
    private static void RunModal(Window w)
    {
        var frame = new DispatcherFrame();
        w.Closed += (_, _) => frame.Continue = false;
        w.Show();
        Dispatcher.PushFrame(frame);
    }
}
