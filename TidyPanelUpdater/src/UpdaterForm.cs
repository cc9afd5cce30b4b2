/*
 * Builds a fixed dialog and themes it from the stored app theme mode, then starts the download
 * when the window is first shown. From then on WebClient drives the flow through two events:
 * progress updates the bar and the status text, and completion either starts the setup and closes
 * the form, or calls Fail. setupPath is the state shared between these steps: OnShown sets it and
 * the completion handler starts it. Closing the form cancels the client, and the cancelled
 * completion that follows is ignored.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;

namespace TidyPanelUpdater;

/// <summary>
/// Downloads the setup named by the launch info, starts it for the install folder and closes. A
/// failure stays in the status line, nothing is started, and the button then closes the window.
/// </summary>
public sealed class UpdaterForm : Form
{
    private readonly UpdaterLaunchInfo launchInfo;
    private readonly string theme;
    private readonly Label statusLabel = new() { Location = new Point(16, 70), Size = new Size(388, 34), Text = "Preparing..." };
    private readonly ProgressBar progressBar = new() { Location = new Point(16, 108), Size = new Size(388, 20) };
    private readonly Button actionButton = new() { Location = new Point(322, 142), Size = new Size(82, 28), Text = "Cancel" };
    private readonly WebClient client = new();
    /// <summary>
    /// Empty until OnShown derives it from the URL. The completion handler starts the file at this
    /// path.
    /// </summary>
    private string setupPath = string.Empty;

    public UpdaterForm(UpdaterLaunchInfo launchInfo)
    {
        this.launchInfo = launchInfo;
        string title = string.IsNullOrWhiteSpace(launchInfo.Title) ? "TidyPanel Updater" : launchInfo.Title;

        Text = title;
        ClientSize = new Size(420, 182);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        Controls.AddRange([
            new Label { Location = new Point(16, 14), Size = new Size(388, 24), Text = title, Font = new Font(Font.FontFamily, 12f, FontStyle.Bold) },
            new Label { Location = new Point(16, 44), Size = new Size(388, 20), Text = "Version " + launchInfo.Version },
            statusLabel,
            progressBar,
            actionButton
        ]);

        // The button only ever closes the window. Fail relabels it from Cancel to Close without
        // rewiring it, and closing also stops a running download through OnFormClosed.
        actionButton.Click += (_, _) => Close();
        client.DownloadProgressChanged += OnDownloadProgress;
        client.DownloadFileCompleted += OnDownloadCompleted;

        theme = UpdaterConfigStore.LoadOrCreate().AppThemeMode;
        TidyPanelThemeManagerU.ApplyTheme(this, theme);
    }

    /// <summary>
    /// The title bar theme needs a window handle, which does not exist yet while the constructor
    /// runs.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        TidyPanelThemeManagerU.ApplyTitleBarTheme(this, TidyPanelThemeManagerU.IsDarkThemeActive(theme));
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        try
        {
            // An empty or malformed SetupUrl throws here and goes to Fail, so nothing is
            // downloaded.
            var uri = new Uri(launchInfo.SetupUrl);
            string dir = Path.Combine(Path.GetTempPath(), "TidyPanelUpdater");
            Directory.CreateDirectory(dir);
            setupPath = Path.Combine(dir, Path.GetFileName(uri.LocalPath));

            statusLabel.Text = "Downloading...";
            // Returns at once. WebClient raises its events through the synchronization context
            // captured here, the UI thread, so both handlers may set control properties directly.
            client.DownloadFileAsync(uri, setupPath);
        }
        catch (Exception ex)
        {
            Fail("Download failed: " + ex.Message);
        }
    }

    /// <summary>Closing stops a download that is still running.</summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        client.CancelAsync();
        base.OnFormClosed(e);
    }

    private void OnDownloadProgress(object sender, DownloadProgressChangedEventArgs e)
    {
        progressBar.Value = e.ProgressPercentage;
        // TotalBytesToReceive is -1 when the server sends no length, which leaves only the
        // received count, e.g. "Downloading... 1,048,576 bytes".
        statusLabel.Text = e.TotalBytesToReceive > 0
            ? $"Downloading... {e.BytesReceived:N0} of {e.TotalBytesToReceive:N0} bytes"
            : $"Downloading... {e.BytesReceived:N0} bytes";
    }

    private void OnDownloadCompleted(object? sender, AsyncCompletedEventArgs e)
    {
        // A cancel comes from closing the window, so there is nothing left to show.
        if (e.Cancelled)
            return;

        if (e.Error != null)
        {
            Fail("Download failed: " + e.Error.Message);
            return;
        }

        try
        {
            statusLabel.Text = "Starting setup...";
            // The quotes keep a folder with spaces as one argument, e.g. /DIR="C:\Program
            // Files\TidyPanel". With no install folder, the setup gets no arguments.
            string args = string.IsNullOrWhiteSpace(launchInfo.InstallDir) ? "" : "/DIR=\"" + launchInfo.InstallDir + "\"";
            Process.Start(setupPath, args);
            Close();
        }
        catch (Exception ex)
        {
            Fail("Could not start the setup: " + ex.Message);
        }
    }

    private void Fail(string message)
    {
        statusLabel.Text = message;
        actionButton.Text = "Close";
    }
}
