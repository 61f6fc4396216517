/*
 * Starts the launcher either as a one-shot command-line tool or as the normal window. With exactly
 * two arguments and a known switch first, the matching sync, probe or diagnostics task runs to
 * completion on the startup thread, then the app shuts down without opening a window. Otherwise
 * exception handlers are attached, setup runs unless preview mode is on, and the main window is
 * shown.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace MiroNex;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Every switch needs exactly two arguments, the second being its target; any other count
        // or unknown switch falls through to the normal window.
        if (e.Args.Length == 2 && e.Args[0] == "--probe-sync-lock")
        {
            ClientSyncChecks.CheckLockAsync(e.Args[1]).GetAwaiter().GetResult();
            Shutdown();
            return;
        }

        if (e.Args.Length == 2 &&
            (e.Args[0] == "--profile-sync" || e.Args[0] == "--probe-sync-performance"))
        {
            // Both switches share one runner, and the boolean is true only for the performance
            // probe.
            ClientSyncChecks.RunAsync(e.Args[1], e.Args[0] == "--probe-sync-performance")
                .GetAwaiter().GetResult();
            Shutdown();
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--probe-game-route")
        {
            GameEndpoint.ProbeAsync(e.Args[1]).GetAwaiter().GetResult();
            Shutdown();
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--sync-client-packages")
        {
            ClientPackages.SyncAsync(e.Args[1]).GetAwaiter().GetResult();
            Shutdown();
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--probe-client-packages")
        {
            ClientPackages.ProbeAsync(e.Args[1]).GetAwaiter().GetResult();
            Shutdown();
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--probe-update")
        {
            ClientDownload.ProbeAsync(e.Args[1]).GetAwaiter().GetResult();
            Shutdown();
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--diagnostics")
        {
            // Writes the current settings as JSON to the path in the second argument, overwriting
            // any file there.
            File.WriteAllText(
                e.Args[1],
                JsonSerializer.Serialize(LauncherSettings.Current));
            Shutdown();
            return;
        }

        // These are attached only after the command-line branches, so failures in those modes
        // never reach these dialogs.
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

        try
        {
            // Setup errors are swallowed so that the window still opens.
            if (!LauncherSettings.PreviewMode)
            {
                Program.EnsureStandardSetupAndShortcuts(null, null);
            }
        }
        catch
        {
        }

        try
        {
            base.OnStartup(e);
            MainWindow = new MainWindow();
            MainWindow.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Đã xảy ra lỗi khi khởi tạo Launcher:\n" + ex.Message + "\n\nGiao diện vẫn sẽ tiếp tục mở.", "MITETEC Online | Thông báo khởi tạo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled keeps the dispatcher running, so the app continues after
        // the warning.
        e.Handled = true;
        try
        {
            MessageBox.Show("Phát hiện ngoại lệ giao diện:\n" + e.Exception.Message, "MITETEC Online | Cảnh báo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch { }
    }

    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        try
        {
            // A thrown object that is not an Exception gets no dialog, and this handler cannot
            // stop the process from terminating.
            if (e.ExceptionObject is Exception ex)
            {
                MessageBox.Show("Phát hiện lỗi hệ thống:\n" + ex.Message, "MITETEC Online | Cảnh báo", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch { }
    }
}
