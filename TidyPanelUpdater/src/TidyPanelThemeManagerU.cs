/*
 * Colors a WinForms form dark or light: the theme string resolves to a dark flag, with anything
 * but Dark or Light following the Windows AppsUseLightTheme setting, then the form and every
 * nested control take colors from one of two fixed palettes and the title bar is set through DWM.
 * The title bar step only works once the form has a window handle. Registry and DWM failures are
 * swallowed, falling back to light colors or leaving the title bar as it was.
 */
using Microsoft.Win32;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TidyPanelUpdater;

public static class TidyPanelThemeManagerU
{
    /// <summary>
    /// Attribute IDs for DwmSetWindowAttribute; each takes a 4-byte int, hence ref int and
    /// Marshal.SizeOf&lt;int&gt;() in the calls below.
    /// </summary>
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_CAPTION_COLOR = 35;
    private const int DWMWA_TEXT_COLOR = 36;

    [DllImport("dwmapi.dll", CharSet = CharSet.Unicode)]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd,
        int dwAttribute,
        ref int pvAttribute,
        int cbAttribute);

    public static Color DarkFormBack => Color.FromArgb(24, 24, 24);
    public static Color DarkSurfaceBack => Color.FromArgb(32, 32, 32);
    public static Color DarkInputBack => Color.FromArgb(42, 42, 42);
    public static Color DarkText => Color.FromArgb(245, 245, 245);
    public static Color DarkMutedText => Color.FromArgb(180, 180, 180);

    public static Color LightFormBack => Color.FromArgb(245, 247, 250);
    public static Color LightSurfaceBack => Color.White;
    public static Color LightInputBack => Color.White;
    public static Color LightText => Color.FromArgb(20, 20, 20);
    public static Color LightMutedText => Color.FromArgb(90, 90, 90);

    /// <summary>
    /// "dark" gives "Dark", while null, an empty string or "Blue" give "System".
    /// </summary>
    public static string NormalizeTheme(string theme)
    {
        if (string.Equals(theme, "Dark", StringComparison.OrdinalIgnoreCase))
            return "Dark";
        if (string.Equals(theme, "Light", StringComparison.OrdinalIgnoreCase))
            return "Light";
        return "System";
    }

    public static bool IsDarkThemeActive(string theme)
    {
        string normalized = NormalizeTheme(theme);

        if (normalized == "Dark")
            return true;

        if (normalized == "Light")
            return false;

        return IsSystemInDarkMode();
    }

    public static void ApplyTheme(Form form, string theme)
    {
        if (form == null || form.IsDisposed || form.Disposing)
            return;

        bool dark = IsDarkThemeActive(theme);

        Color formBack = dark ? DarkFormBack : LightFormBack;
        Color surfaceBack = dark ? DarkSurfaceBack : LightSurfaceBack;
        Color inputBack = dark ? DarkInputBack : LightInputBack;
        Color text = dark ? DarkText : LightText;
        Color muted = dark ? DarkMutedText : LightMutedText;

        form.BackColor = formBack;
        form.ForeColor = text;

        ApplyControlTheme(form, surfaceBack, inputBack, text, muted);
        ApplyTitleBarTheme(form, dark);
    }

    /// <summary>
    /// Walks the control tree depth first, coloring each control by the first type that matches
    /// before visiting its children. Panel-derived containers such as FlowLayoutPanel take the
    /// surface color, and any unlisted control, such as a GroupBox or CheckBox, falls through to
    /// the same surface colors in the else branch.
    /// </summary>
    private static void ApplyControlTheme(Control parent, Color surfaceBack, Color inputBack, Color text, Color muted)
    {
        foreach (Control ctrl in parent.Controls)
        {
            if (ctrl is Panel)
            {
                ctrl.BackColor = surfaceBack;
                ctrl.ForeColor = text;
            }

            else if (ctrl is Label)
            {
                ctrl.BackColor = Color.Transparent;
                ctrl.ForeColor = text;
            }

            else if (ctrl is TextBox tb)
            {
                tb.BackColor = inputBack;
                tb.ForeColor = text;
                tb.BorderStyle = BorderStyle.FixedSingle;
            }

            else if (ctrl is RichTextBox rtb)
            {
                rtb.BackColor = inputBack;
                rtb.ForeColor = text;
                rtb.BorderStyle = BorderStyle.FixedSingle;
            }

            // ProgressBar colors are left at the system defaults
            else if (ctrl is ProgressBar)
            {
                // leave system default (prevents white flicker)
            }

            else if (ctrl is Button btn)
            {
                btn.FlatStyle = FlatStyle.Flat;
                btn.BackColor = inputBack;
                btn.ForeColor = text;
                // Flat buttons draw their border from FlatAppearance, so a mid-gray border is set
                // for both themes; hover shows the surface color and press the input color.
                btn.FlatAppearance.BorderColor = Color.FromArgb(120, 120, 120);
                btn.FlatAppearance.MouseOverBackColor = surfaceBack;
                btn.FlatAppearance.MouseDownBackColor = inputBack;
            }
            else
            {
                ctrl.BackColor = surfaceBack;
                ctrl.ForeColor = text;
            }

            if (ctrl.HasChildren)
                ApplyControlTheme(ctrl, surfaceBack, inputBack, text, muted);
        }
    }

    /// <summary>
    /// Returns early without a handle, so ApplyTheme called before the handle is created themes the
    /// controls but leaves the title bar unchanged.
    /// </summary>
    public static void ApplyTitleBarTheme(Form form, bool dark)
    {
        try
        {
            if (form == null || !form.IsHandleCreated)
                return;

            int useDark = dark ? 1 : 0;
            // Return codes are ignored, so a build that rejects an attribute leaves that part of
            // the title bar unchanged without an error.
            DwmSetWindowAttribute(form.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDark, Marshal.SizeOf<int>());

            if (dark)
            {
                // ToWin32 yields a COLORREF, 0x00BBGGRR: DarkSurfaceBack gives 0x00202020 and white
                // gives 0x00FFFFFF.
                int captionColor = ColorTranslator.ToWin32(DarkSurfaceBack);
                int textColor = ColorTranslator.ToWin32(Color.White);

                DwmSetWindowAttribute(form.Handle, DWMWA_CAPTION_COLOR, ref captionColor, Marshal.SizeOf<int>());
                DwmSetWindowAttribute(form.Handle, DWMWA_TEXT_COLOR, ref textColor, Marshal.SizeOf<int>());
            }
            else
            {
                // All bits set is the value DWM reads as the default color, so caption and text go
                // back to system colors instead of keeping earlier dark ones.
                int reset = unchecked((int)0xFFFFFFFF);
                DwmSetWindowAttribute(form.Handle, DWMWA_CAPTION_COLOR, ref reset, Marshal.SizeOf<int>());
                DwmSetWindowAttribute(form.Handle, DWMWA_TEXT_COLOR, ref reset, Marshal.SizeOf<int>());
            }
        }
        catch
        {
            // ignore unsupported older Windows builds
        }
    }

    /// <summary>
    /// AppsUseLightTheme is a DWORD where 0 means dark; a missing key or value, a non-int value or
    /// an exception give false, so light colors.
    /// </summary>
    private static bool IsSystemInDarkMode()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");

            object? value = key?.GetValue("AppsUseLightTheme");
            if (value is int i)
                return i == 0;
        }
        catch
        {
        }

        return false;
    }
}
