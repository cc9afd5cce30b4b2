/*
 * Starts the updater in two stages: a launch without temp mode copies the updater's own files into
 * a fresh folder under the user's temp directory, starts that copy with the same arguments plus
 * --tempMode=1, and exits, and only the copy runs UpdaterForm. Settings come from --name=value
 * arguments, and then from an optional JSON launch info file whose keys override them. Errors in
 * the launch info file are ignored, while a failure to prepare the copy is shown in a message box.
 */
using System.Diagnostics;
using System.Text.Json;

namespace TidyPanelUpdater;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        var startupInfo = ParseLaunchArgs(args);

        // The first stage never shows the form; the copy does, because the relaunch passes
        // --tempMode=1 to it.
        if (!startupInfo.IsTempMode)
        {
            RelaunchFromTempAndExit(args);
            return;
        }

        Application.Run(new UpdaterForm(startupInfo));
    }

    /// <summary>
    /// Prefixes match case-insensitively, unknown arguments are ignored, and a repeated prefix
    /// keeps its last value. Trim('"') strips quotes at either end, so --title="My Panel" yields My
    /// Panel.
    /// </summary>
    private static UpdaterLaunchInfo ParseLaunchArgs(string[] args)
    {
        var info = new UpdaterLaunchInfo();

        foreach (string arg in args)
        {
            if (arg.StartsWith("--installDir=", StringComparison.OrdinalIgnoreCase))
            {
                info.InstallDir = arg.Substring("--installDir=".Length).Trim('"');
            }
            else if (arg.StartsWith("--setupUrl=", StringComparison.OrdinalIgnoreCase))
            {
                info.SetupUrl = arg.Substring("--setupUrl=".Length).Trim('"');
            }
            else if (arg.StartsWith("--version=", StringComparison.OrdinalIgnoreCase))
            {
                info.Version = arg.Substring("--version=".Length).Trim('"');
            }
            else if (arg.StartsWith("--title=", StringComparison.OrdinalIgnoreCase))
            {
                info.Title = arg.Substring("--title=".Length).Trim('"');
            }
            else if (arg.StartsWith("--tempMode=", StringComparison.OrdinalIgnoreCase))
            {
                string raw = arg.Substring("--tempMode=".Length).Trim('"');
                // Only "1" or a case-insensitive "true" turn temp mode on; "0", "yes" or an empty
                // value leave it off.
                info.IsTempMode = raw == "1" || raw.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            else if (arg.StartsWith("--launchInfoFile=", StringComparison.OrdinalIgnoreCase))
            {
                info.LaunchInfoFile = arg.Substring("--launchInfoFile=".Length).Trim('"');
            }
        }

        // Runs after the loop so values from the launch info file replace those given as
        // arguments.
        LoadLaunchInfoFileIfAvailable(info);

        return info;
    }

    /// <summary>
    /// Reads only installDir, setupUrl, version and title, so tempMode always comes from arguments.
    /// JSON null sets an empty string; a non-string value makes GetString throw and the catch keeps
    /// what was already assigned, so a numeric version leaves installDir and setupUrl updated but
    /// version and title as given in arguments.
    /// </summary>
    private static void LoadLaunchInfoFileIfAvailable(UpdaterLaunchInfo info)
    {
        try
        {
            if (info == null) return;

            if (string.IsNullOrWhiteSpace(info.LaunchInfoFile))
                return;

            if (!File.Exists(info.LaunchInfoFile))
                return;

            string json = File.ReadAllText(info.LaunchInfoFile);
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;

            if (root.TryGetProperty("installDir", out var installDirEl))
                info.InstallDir = installDirEl.GetString() ?? string.Empty;

            if (root.TryGetProperty("setupUrl", out var setupUrlEl))
                info.SetupUrl = setupUrlEl.GetString() ?? string.Empty;

            if (root.TryGetProperty("version", out var versionEl))
                info.Version = versionEl.GetString() ?? string.Empty;

            if (root.TryGetProperty("title", out var titleEl))
                info.Title = titleEl.GetString() ?? string.Empty;
        }
        catch
        {
            // keep current values if launch info file is missing or invalid
        }
    }

    /// <summary>
    /// Deletes SelfCopy_* folders that are at least 12 hours old and keeps younger ones; each
    /// folder has its own try, so one that cannot be deleted does not stop the rest.
    /// </summary>
    private static void CleanupOldSelfCopyFolders()
    {
        try
        {
            string baseTempDir = Path.Combine(Path.GetTempPath(), "TidyPanelUpdater");

            if (!Directory.Exists(baseTempDir))
                return;

            foreach (string dir in Directory.GetDirectories(baseTempDir, "SelfCopy_*"))
            {
                try
                {
                    DirectoryInfo info = new DirectoryInfo(dir);

                    if (DateTime.Now - info.CreationTime < TimeSpan.FromHours(12))
                        continue;

                    Directory.Delete(dir, true);
                }
                catch
                {
                    // ignore old-folder cleanup failures
                }
            }
        }
        catch
        {
            // ignore cleanup failures
        }
    }

    private static void RelaunchFromTempAndExit(string[] originalArgs)
    {
        try
        {
            // A folder made now is younger than 12 hours, so this cleanup never removes the copy
            // about to start.
            CleanupOldSelfCopyFolders();

            string currentDir = AppContext.BaseDirectory;

            // Unique folder every launch prevents DLL/cache lock conflicts
            string tempDir = Path.Combine(
                Path.GetTempPath(),
                "TidyPanelUpdater",
                "SelfCopy_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N"));

            Directory.CreateDirectory(tempDir);

            string[] filesToCopy = [
                "TidyPanelUpdater.exe",
                "TidyPanelUpdater.dll",
                "TidyPanelUpdater.deps.json",
                "TidyPanelUpdater.runtimeconfig.json",
                "tidypanel.ico"
            ];

            // Files missing from the install folder are skipped silently; only the EXE is required
            // afterwards.
            foreach (string fileName in filesToCopy)
            {
                string src = Path.Combine(currentDir, fileName);
                string dest = Path.Combine(tempDir, fileName);

                if (File.Exists(src))
                    File.Copy(src, dest, true);
            }

            string tempExe = Path.Combine(tempDir, "TidyPanelUpdater.exe");
            if (!File.Exists(tempExe))
                throw new FileNotFoundException("Temp updater EXE was not created.", tempExe);

            // An existing --tempMode= argument is replaced, since its value left temp mode off.
            var newArgs = new List<string>(originalArgs);
            newArgs.RemoveAll(a => a.StartsWith("--tempMode=", StringComparison.OrdinalIgnoreCase));

            // Important: prevent infinite relaunch loop
            newArgs.Add("--tempMode=1");

            // Arguments with each argument in double quotes, so paths with spaces reach the copy
            // intact; ArgumentList is not in .NET Framework, and Mono's Process.Start ignores it.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = tempExe,
                Arguments = string.Join(" ", newArgs.Select(a => "\"" + a + "\"")),
                UseShellExecute = false
            };

            // Example: --installDir=C:\A B and --tempMode=0 become "--installDir=C:\A B"
            // "--tempMode=1", which the copy reads as two arguments in temp mode. Process.Start
            // does not wait, so this process ends as soon as Main returns.
            Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            // The message box is the only result of a failure: no form runs, and the process ends
            // after the box closes.
            MessageBox.Show(
                "Failed to prepare updater.\n\n" + ex.Message,
                "TidyPanel Updater",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

    }

}
