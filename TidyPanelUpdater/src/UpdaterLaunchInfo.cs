namespace TidyPanelUpdater;

/// <summary>What the updater was started for, from its arguments and the launch info file.</summary>
public sealed class UpdaterLaunchInfo
{
    public string InstallDir { get; set; } = string.Empty;
    public string SetupUrl { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string LaunchInfoFile { get; set; } = string.Empty;
    public bool IsTempMode { get; set; }
}
