using System;
using System.Diagnostics;
using System.Linq;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CydaLio.Core;
using CydaLio.Services;
using CydaLio.Views;

namespace CydaLio
{
    /// <summary>
    /// Điểm vào của ứng dụng WPF — xử lý phần khởi động và tiện ích dùng chung.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The Local\ prefix scopes the event to the current session, so instances in other
        /// sessions do not see it.
        /// </summary>
        private const string ShowEventName = @"Local\CydaLio_ShowMain";
        private static EventWaitHandle? _showEvent;

        public App()
        {
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            SensorHost.Shutdown();
            // The type check matters because the first window created, such as the admin prompt,
            // becomes MainWindow by default. Cleanup runs only when the main UI actually started.
            if (MainWindow is CydaLio.MainWindow)
            {
                Portable.CleanTemp();
            }

            base.OnExit(e);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // OEM code pages (OemEncoding: netsh / pnputil / dism output) exist only once this provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // This runs before any mode check, so every helper mode starts with the catalog
            // registered.
            ElevatedTaskCatalog.RegisterAll();

            if (NativeHost.IsHost(e.Args))
            {
                NativeHost.Run();
                Shutdown();
                return;
            }

            if (e.Args.Length >= 1 && e.Args[0] == "--ti-sensor-host")
            {
                if (!Portable.IsOn && PawnIoSetup.NeedsInstall)
                {
                    PawnIoSetup.Install();
                }

                // A missing or non-numeric parent id becomes 0.
                int parent = e.Args.Length >= 2 && int.TryParse(e.Args[1], out int p) ? p : 0;
                Shutdown(SensorHost.RunHost(parent));
                return;
            }

            if (e.Args.Length >= 2 && e.Args[0] == "--ti-elevated")
            {
                Shutdown(Elevation.RunFromRequestFile(e.Args[1]));
                return;
            }

            if (SelfRestart.Handle(e.Args, out string[] args))
            {
                Shutdown();
                return;
            }

            bool tray = Has(args, "/tray");
            // With /tray or /taifile the running instance is not brought forward, but this launch
            // still exits. This check comes before the admin prompt, so a second launch never asks
            // for elevation.
            if (SignalRunningInstance(!tray && !Has(args, "/taifile")))
            {
                Shutdown(); // đã chạy: đánh thức bản đó rồi thoát
                return;
            }

            // The admin prompt is the first window: closing it must not end the app before the
            // main window exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            if (!Elevation.IsAdmin && TryRelaunchAsAdmin(args))
            {
                Shutdown();
                return;
            }

            if (Portable.IsOn)
            {
                Portable.HideMarker();
            }

            // The event is created only after the admin relaunch. Otherwise the exiting unelevated
            // process would own it and the elevated copy would find it and exit. Another launch
            // may also have created it since the first check, and then this one defers to it.
            if (!CreateShowEvent())
            {
                SignalRunningInstance(!tray && !Has(args, "/taifile"));
                Shutdown(); // bản khác vừa giành lock
                return;
            }

            ThemeService.ApplySaved();
            Elevation.RestartAsAdmin = (what) => AdminRestart.Ask(what);

            // Only closing the main window ends the app, so a tray start with no visible window
            // keeps running.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            var w = new MainWindow();
            MainWindow = w;
            ListenForShowRequests();
            TrayService.RefreshStartupPath();
            LowBatteryWatcher.Start();
            if (tray || TrayService.Enabled && Has(args, "/taifile"))
            {
                TrayService.Ensure();
                w.ReleaseForTray();
            }
            else
            {
                w.Show();
            }

            // /open takes the next argument as its location. A trailing /open with nothing after
            // it is ignored.
            int openIdx = Array.FindIndex(args, a => string.Equals(a, "/open", StringComparison.OrdinalIgnoreCase));
            if (openIdx >= 0 && openIdx + 1 < args.Length)
            {
                w.OpenLocation(args[openIdx + 1]);
            }

            if (Elevation.IsAdmin)
            {
                // Deferred to idle priority so it runs after the window is shown or released to
                // the tray.
                _ = w.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    await PawnIoSetup.EnsureAsync(w.IsVisible, w.Notify);
                }), DispatcherPriority.ApplicationIdle);
            }
        }

        private static bool Has(string[] args, string flag)
        {
            return args.Any(x => string.Equals(x, flag, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>/show khi đã chạy: trả <c>true</c> = thử đánh thức bản đang chạy rồi thoát;
        /// <c>false</c> = không có bản nào (chạy bình thường).</summary>
        private static bool SignalRunningInstance(bool show)
        {
            try
            {
                using var ev = EventWaitHandle.OpenExisting(ShowEventName);
                if (show)
                {
                    ev.Set();
                }

                return true;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                return false; // chưa có bản nào
            }
            catch (UnauthorizedAccessException)
            {
                return true; // Bản cũ có thể đang chạy quyền cao hơn: không gỡ, không mở thêm.
            }
            catch
            {
                return false;
            }
        }

        private static bool CreateShowEvent()
        {
            try
            {
                var security = new EventWaitHandleSecurity();
                // Authenticated users get Modify and Synchronize, so a non-elevated launch can
                // still open and set the event when an elevated instance created it.
                security.AddAccessRule(new EventWaitHandleAccessRule(
                    new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null),
                    EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize,
                    AccessControlType.Allow));
                // AutoReset means each Set from a later launch wakes the listener once.
                EventWaitHandle ev = EventWaitHandleAcl.Create(false, EventResetMode.AutoReset, ShowEventName, out bool created, security);
                if (!created)
                {
                    ev.Dispose();
                    return false; // event trùng tên từ bản khác
                }

                _showEvent = ev;
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false; // event trùng tên do bản chạy Admin tạo: bản này không được mở thêm.
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex, "Tạo tín hiệu chạy 1 bản");
                return true; // lỗi ngoài lề: vẫn mở
            }
        }

        /// <summary>Luồng nền chờ /show từ instance sau.</summary>
        private void ListenForShowRequests()
        {
            if (_showEvent == null)
            {
                return;
            }

            EventWaitHandle ev = _showEvent;
            // A background thread never keeps the process alive. The loop ends once WaitOne
            // throws, for example after the handle is disposed.
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        ev.WaitOne();
                    }
                    catch
                    {
                        break;
                    }

                    _ = Dispatcher.BeginInvoke(() => TrayService.ShowMain());
                }
            })
            { IsBackground = true, Name = "CydaLioShow" }.Start();
        }

        private static bool TryRelaunchAsAdmin(string[] args)
        {
            string choice = AppSettings.GetString("AdminChoice") ?? "";
            if (choice == "normal")
            {
                return false; // người dùng đã chọn KHÔNG nâng quyền (nhớ qua các lần)
            }

            // A saved "admin" choice relaunches without asking. Otherwise the prompt must return
            // true.
            if (choice != "admin" && new AdminPromptWindow().ShowDialog() != true)
            {
                return false;
            }

            try
            {
                var psi = new ProcessStartInfo(Environment.ProcessPath
                    ?? throw new InvalidOperationException("Không xác định được đường dẫn CydaLio.exe."),
                    string.Join(" ", args.Select(SelfRestart.QuoteArg)))
                {
                    UseShellExecute = true,
                    Verb = "runas"
                };
                Process.Start(psi);
                return true;
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                return false; // người dùng từ chối UAC → vẫn mở bản không quyền
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex, "Mở lại CydaLio bằng quyền Admin");
                return false;
            }
        }

        // -----------------------------------------------------------------
        // Xử lý lỗi toàn cục
        // -----------------------------------------------------------------
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            string? log = CrashLog.Write(e.Exception, "Lỗi giao diện");
            MessageBox.Show(
                "Đã xảy ra lỗi không mong muốn:\n" + e.Exception.Message
                    + "\n\n" + (log == null ? "Không ghi được nhật ký lỗi." : "Chi tiết đã ghi vào:\n" + log),
                "CydaLio – Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the app running after the message.
            e.Handled = true;
        }

        private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
            {
                CrashLog.Write(ex, e.IsTerminating ? "Lỗi nghiêm trọng (ứng dụng phải đóng)" : "Lỗi luồng nền");
            }
        }

        private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            CrashLog.Write(e.Exception, "Lỗi tác vụ nền");
            e.SetObserved();
        }
    }
}
