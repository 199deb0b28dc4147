/*
 * Shows a topmost countdown once every download is done, then shuts down or sleeps the machine
 * when it reaches zero unless the user cancels. A one-second DispatcherTimer, started on Loaded,
 * decrements _left and refreshes the message. Both the timeout and the go button lead to Run.
 * Cancel, or closing the window any other way, stops the timer through the Closed handler.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CydaLio.Views
{
    /// <summary>Sau khi tải xong hết: cửa sổ đếm ngược, tự tắt/ngủ máy nếu không bấm Hủy.</summary>
    internal class AfterDoneWindow : Window
    {
        /// <summary>
        /// The exact string "shutdown" powers the machine off; any other value makes Run and Verb
        /// take the sleep path.
        /// </summary>
        readonly string _act;
        readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        readonly TextBlock _msg = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 15 };
        /// <summary>
        /// Seconds remaining: the first tick turns 60 into 59, so Run fires on the 60th tick, about
        /// a minute after the window loads.
        /// </summary>
        int _left = 60;

        [DllImport("powrprof.dll", SetLastError = true)]
        static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

        string Verb => _act == "shutdown" ? "tắt" : "chuyển sang chế độ ngủ";

        public AfterDoneWindow(string act)
        {
            _act = act;
            Title = "TiDownload - Đã tải xong";
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;
            SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
            SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
            var go = new Button
            {
                Content = act == "shutdown" ? "Tắt máy ngay" : "Ngủ ngay",
                Padding = new Thickness(14, 4, 14, 4),
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Cancel is both the default and the cancel button, so Enter and Escape both abort
            // instead of powering off.
            var cancel = new Button { Content = "Hủy", Padding = new Thickness(18, 4, 18, 4), IsCancel = true, IsDefault = true, FontWeight = FontWeights.Bold };
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            row.Children.Add(go);
            row.Children.Add(cancel);
            Content = new StackPanel { Margin = new Thickness(18), Children = { _msg, row } };
            ShowCountdown();
            _timer.Tick += (_, _) =>
            {
                if (--_left <= 0)
                {
                    Run();
                }
                else
                {
                    ShowCountdown();
                }
            };
            go.Click += (_, _) => Run();
            cancel.Click += (_, _) => Close();
            // Stopping the timer on every kind of close, including the title-bar button, keeps a
            // later tick from calling Run after the user backed out.
            Closed += (_, _) => _timer.Stop();
            // The timer starts only once the window is shown, so the first second counted is one
            // the user can see; Activate pulls the topmost window to the foreground.
            Loaded += (_, _) => { _timer.Start(); Activate(); };
        }

        void ShowCountdown()
        {
            _msg.Text = "Đã tải xong tất cả."
                + "\nMáy sẽ " + Verb + " sau " + _left + " giây.";
        }

        void Run()
        {
            _timer.Stop();
            // The window is closed before the action starts; its Closed handler stops the timer a
            // second time, which has no further effect.
            Close();
            try
            {
                if (_act == "shutdown")
                {
                    // "/s /t 0" asks shutdown.exe for an immediate power-off, with no console
                    // window shown.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown.exe", "/s /t 0")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                }
                else
                {
                    // Passing hibernate as false requests sleep rather than hibernation.
                    SetSuspendState(false, false, false);
                }
            }
            catch (Exception e)
            {
                // Exceptions thrown while starting the action are shown as a warning, and the
                // window stays closed.
                MessageBox.Show("Không " + Verb + " được máy:\n" + e.Message, "TiDownload", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
