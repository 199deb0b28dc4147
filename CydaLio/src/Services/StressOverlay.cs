/*
 * Runs a small overlay window on its own STA thread with its own WPF dispatcher, separate from the
 * caller's UI thread. Open replaces any existing overlay and waits up to 3 seconds for it to load.
 * CloseNow asks the window to close and waits briefly for its thread to clear the shared instance.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Threading;

namespace CydaLio.Services
{
    // Bảng theo dõi nhỏ hiển thị trên cùng khi ép (chạy trên luồng UI riêng)
    public static class StressOverlay
    {
        static OverlayHost inst;
        static readonly object lk = new object();

        public static void Open(bool compact, Func<string[]> provider)
        {
            CloseNow();
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread t = new Thread(() =>
            {
                try
                {
                    OverlayHost w = new OverlayHost(compact, provider);
                    w.Loaded += (s, e) => ready.Set();
                    lock (lk) inst = w;
                    // Shutting this thread's dispatcher down when the window closes lets
                    // Dispatcher.Run return, so the thread ends.
                    w.Closed += (s, e) => System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown();
                    w.Show();
                    System.Windows.Threading.Dispatcher.Run();
                }
                catch { }
                finally { lock (lk) inst = null; ready.Set(); }
            });
            t.IsBackground = true;
            t.Name = "StressOverlay";
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // The thread's finally also sets ready, so a failed start does not hold Open for the
            // whole wait.
            ready.WaitOne(3000);
        }

        public static void CloseNow()
        {
            OverlayHost w;
            lock (lk) w = inst;
            if (w == null) return;
            try { w.Dispatcher.BeginInvoke((Action)(() => w.Close())); } catch { }
            // Polls up to 30 times at 50 ms, about 1.5 seconds in total, for the overlay thread to
            // set inst back to null.
            for (int i = 0; i < 30; i++)
            {
                lock (lk) { if (inst == null) break; }
                Thread.Sleep(50);
            }
        }
    }
}
