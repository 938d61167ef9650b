using System.Runtime.InteropServices;
using System.Windows;

using ServiceMonitor.Core;

namespace ServiceMonitor.UI;

/// <summary>
/// When started with command-line arguments, the program runs the command-line interface against the console and exits with its result
/// without opening a window. Otherwise it opens the main window.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        if (Cli.IsCommandLine(e.Args))
        {
            // Must run before anything is written, so Console.Out reaches the redirect or the
            // parent console.
            CommandLineConsole.Connect();
            var exitCode = Cli.Run(e.Args, Console.Out, new Installation(AppContext.BaseDirectory), Installation.IsAdministrator());
            // Flush before Shutdown so buffered output is not lost when the process ends.
            Console.Out.Flush();
            // The command result becomes the process exit code; returning skips base.OnStartup and
            // the main window.
            Shutdown(exitCode);
            return;
        }

        base.OnStartup(e);
        new MainWindow().Show();
    }
}

/// <summary>
/// This is a WinExe, so it has no console of its own.
///
/// - When standard output is redirected to a disk file or a pipe, AttachConsole is not called, so the redirection is kept and
///   <c>Console.Out</c> writes into that same handle.
/// - Otherwise the console of the parent process is attached.
/// </summary>
internal static class CommandLineConsole
{
    const int StdOutputHandle = -11;        // STD_OUTPUT_HANDLE
    const uint FileTypeDisk = 0x0001;       // FILE_TYPE_DISK
    const uint FileTypePipe = 0x0003;       // FILE_TYPE_PIPE
    const int AttachParentProcess = -1;     // ATTACH_PARENT_PROCESS

    [DllImport("kernel32.dll")]
    static extern IntPtr GetStdHandle(int nStdHandle);

    [DllImport("kernel32.dll")]
    static extern uint GetFileType(IntPtr hFile);

    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(int dwProcessId);

    public static void Connect()
    {
        // A console is a character device, not a disk or a pipe, so it falls through to
        // AttachConsole like a missing handle does.
        var handle = GetStdHandle(StdOutputHandle);

        // INVALID_HANDLE_VALUE is -1 cast to IntPtr; GetFileType on it returns FILE_TYPE_UNKNOWN (0).
        if (handle != IntPtr.Zero && handle != new IntPtr(-1))
        {
            var fileType = GetFileType(handle);

            if (fileType == FileTypeDisk || fileType == FileTypePipe)
            {
                return;
            }
        }

        // Reached when output goes to a console or there is no usable handle.
        AttachConsole(AttachParentProcess);
    }
}
