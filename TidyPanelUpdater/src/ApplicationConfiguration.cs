namespace TidyPanelUpdater;

/// <summary>
/// The Windows Forms start-up settings; the SDK generates this class only for .NET 6 and later.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
