/*
 * Runs one test send through EmailSender.RunDiagnosticAsync and streams its progress into LogBox,
 * then sets a coloured status line for success, cancellation or failure. A run starts when the
 * window loads and again on each Run click. The CancellationTokenSource is shared by RunAsync and
 * CancelButton_Click and serves as the running flag. The finally block resets it and the buttons
 * so another run can start.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ServiceMonitor.Core;
using ServiceMonitor.Core.Models;

namespace ServiceMonitor.UI;

/// <summary>
/// Diagnostic window that runs a test email send through the email sender's
/// diagnostic routine and shows its progress in a console-style log panel
/// in real time, including the full exception detail when the send fails.
/// </summary>
public partial class TestEmailWindow : Window
{
    private readonly SmtpSettings _smtp;
    private readonly string _subject;
    private readonly string _body;
    /// <summary>
    /// Non-null exactly while a run is in progress; RunAsync uses it as a re-entry guard and
    /// CancelButton_Click signals it.
    /// </summary>
    private CancellationTokenSource? _cts;

    public TestEmailWindow(SmtpSettings smtp, string subject, string body)
    {
        InitializeComponent();
        _smtp = smtp;
        _subject = subject;
        _body = body;

        // The test starts as soon as the window is shown, without a click.
        Loaded += async (_, _) => await RunAsync();
    }

    private void AppendLine(string line)
    {
        // The sender may call this from another thread; the call is then re-posted to the UI
        // thread without waiting, because the log box may only be touched there.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => AppendLine(line)));
            return;
        }
        LogBox.AppendText(line + Environment.NewLine);
        LogBox.ScrollToEnd();
    }

    private async void RunButton_Click(object sender, RoutedEventArgs e) => await RunAsync();

    private async Task RunAsync()
    {
        if (_cts is not null) return; // already running

        LogBox.Clear();
        _cts = new CancellationTokenSource();
        RunButton.IsEnabled = false;
        CancelButton.IsEnabled = true;
        StatusText.Text = "Running test…";
        StatusText.Foreground = Brushes.Black;

        AppendLine($"=== Test email diagnostic — {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
        AppendLine("Machine: " + Environment.MachineName);
        AppendLine(string.Empty);

        try
        {
            var sender = new EmailSender();
            // AppendLine is passed as the progress callback, so each diagnostic line lands in the
            // log as it is produced.
            await sender.RunDiagnosticAsync(
                _smtp,
                _subject,
                _body,
                AppendLine,
                null,
                _cts.Token);

            StatusText.Text = "✔ Test email sent successfully.";
            StatusText.Foreground = Brushes.Green;
        }
        catch (OperationCanceledException)
        {
            // This handler comes before the general one, so a cancel is reported as Cancelled
            // rather than as a failure.
            AppendLine(string.Empty);
            AppendLine("*** Test cancelled by user. ***");
            StatusText.Text = "Cancelled.";
            StatusText.Foreground = Brushes.DarkOrange;
        }
        catch (Exception ex)
        {
            AppendLine(string.Empty);
            AppendLine($"*** FAILED: {ex.GetType().Name}: {ex.Message} ***");
            // Walks the whole inner chain: an exception wrapping two nested inner exceptions
            // prints two indented lines.
            for (var inner = ex.InnerException; inner is not null; inner = inner.InnerException)
                AppendLine($"    ↳ inner: {inner.GetType().Name}: {inner.Message}");
            AppendLine(string.Empty);
            AppendLine("--- Full exception detail ---");
            AppendLine(ex.ToString());

            StatusText.Text = "✘ Test failed — see the log below.";
            StatusText.Foreground = Brushes.Firebrick;
        }
        finally
        {
            // Clearing the field lets the guard at the top pass next time; a later Cancel click
            // then does nothing because of the null check.
            _cts.Dispose();
            _cts = null;
            RunButton.IsEnabled = true;
            CancelButton.IsEnabled = false;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting the clipboard can throw while another process holds it; the error is swallowed,
        // and Copy then does nothing.
        try { Clipboard.SetText(LogBox.Text); } catch { /* clipboard can be locked */ }
    }
}
