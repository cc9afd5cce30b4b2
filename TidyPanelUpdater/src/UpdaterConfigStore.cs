/*
 * Loads the updater's theme choice from tidypanel_app.json in the local application data TidyPanel
 * folder, writing a default file with showWelcome true and appThemeMode System when none exists.
 * Only appThemeMode is read, normalized to Dark, Light or System, and any read or parse failure
 * returns a default config without touching the file.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TidyPanelUpdater;

public sealed class UpdaterConfig
{
    public string AppThemeMode { get; set; } = "System";
}

public static class UpdaterConfigStore
{
    private const string FolderName = "TidyPanel";
    private const string FileName = "tidypanel_app.json";

    public static string GetFolderPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            FolderName);
    }

    public static string GetFilePath()
    {
        return Path.Combine(GetFolderPath(), FileName);
    }

    public static UpdaterConfig LoadOrCreate()
    {
        try
        {
            Directory.CreateDirectory(GetFolderPath());

            string file = GetFilePath();
            if (!File.Exists(file))
            {
                UpdaterConfig created = new UpdaterConfig();
                SaveThemeOnly(created.AppThemeMode);
                return created;
            }

            string json = File.ReadAllText(file);
            using JsonDocument doc = JsonDocument.Parse(json);

            string theme = "System";
            // A missing, blank or whitespace value stays System; a non-string value makes
            // GetString throw, which the catch turns into the default config.
            if (doc.RootElement.TryGetProperty("appThemeMode", out var themeEl))
            {
                string? raw = themeEl.GetString();
                if (!string.IsNullOrWhiteSpace(raw))
                    theme = NormalizeTheme(raw);
            }

            return new UpdaterConfig
            {
                AppThemeMode = theme
            };
        }
        catch
        {
            return new UpdaterConfig();
        }
    }

    private static void SaveThemeOnly(string theme)
    {
        try
        {
            Directory.CreateDirectory(GetFolderPath());

            string file = GetFilePath();
            string safeTheme = NormalizeTheme(theme);

            // The theme goes in unescaped, and the JSON stays valid because NormalizeTheme limits
            // it to three plain words; WriteAllText replaces the whole file.
            string json =
                "{\n" +
                "  \"showWelcome\": true,\n" +
                "  \"appThemeMode\": \"" + safeTheme + "\"\n" +
                "}";

            File.WriteAllText(file, json);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Same mapping as the theme manager's NormalizeTheme: "light" gives "Light", and anything
    /// unrecognized gives "System".
    /// </summary>
    public static string NormalizeTheme(string theme)
    {
        if (string.Equals(theme, "Dark", StringComparison.OrdinalIgnoreCase))
            return "Dark";
        if (string.Equals(theme, "Light", StringComparison.OrdinalIgnoreCase))
            return "Light";
        return "System";
    }
}
