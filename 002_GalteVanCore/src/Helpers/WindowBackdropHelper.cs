/*
 * Styles WPF window frames through DwmSetWindowAttribute: corner rounding, a dark caption and
 * border, and system backdrops such as Mica, Acrylic or Tabbed. Each Apply method gets the
 * window's native handle and returns false for a null window, an unsupported OS or any exception.
 * A static constructor probes once, by reflection, for the optional Wpf.Ui assembly.
 * ApplyBackdropWithFallback first applies rounded corners, then tries the Wpf.Ui backdrop, Mica
 * and Tabbed in turn, stopping at the first that succeeds.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace GalteVan.Core.Helpers;

public static class WindowBackdropHelper
{
    /// <summary>
    /// The value is passed by reference with its size in bytes. A return of 0 means success, which
    /// is what the methods returning this result test for.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, DwmWindowAttribute dwAttribute, ref int pvAttribute, int cbAttribute);

    private enum DwmWindowAttribute
    {
        DWMWA_USE_IMMERSIVE_DARK_MODE = 20,
        DWMWA_WINDOW_CORNER_PREFERENCE = 33,
        DWMWA_BORDER_COLOR = 34,
        DWMWA_CAPTION_COLOR = 35,
        DWMWA_TEXT_COLOR = 36,
        DWMWA_MICA_EFFECT = 1029,
        DWMWA_SYSTEMBACKDROP_TYPE = 38
    }

    public enum DwmWindowCornerPreference
    {
        DWMWCP_DEFAULT = 0,
        DWMWCP_DONOTROUND = 1,
        DWMWCP_ROUND = 2,
        DWMWCP_ROUNDSMALL = 3
    }

    private enum SystemBackdropType
    {
        Auto = 0,
        None = 1,
        Mica = 2,
        Acrylic = 3,
        Tabbed = 4
    }

    /// <summary>
    /// Set once by the static constructor. True only when both Wpf.Ui types were found.
    /// </summary>
    private static readonly bool _wpfUiAvailable;
    private static readonly Type _wpfUiBackdropType;
    private static readonly Type _wpfUiThemeManagerType;

    static WindowBackdropHelper()
    {
        // Assembly.Load throws when Wpf.Ui cannot be found, which lands in the catch and leaves
        // the flag false. GetType returns null for a missing type name.
        try
        {
            var assembly = Assembly.Load("Wpf.Ui");
            if (assembly != null)
            {
                _wpfUiBackdropType = assembly.GetType("Wpf.Ui.Controls.WindowBackdrop");
                _wpfUiThemeManagerType = assembly.GetType("Wpf.Ui.Appearance.ApplicationThemeManager");
                _wpfUiAvailable = _wpfUiBackdropType != null && _wpfUiThemeManagerType != null;
            }
        }
        catch
        {
            _wpfUiAvailable = false;
        }
    }

    public static bool ApplyRoundedCorners(Window window, DwmWindowCornerPreference cornerPreference = DwmWindowCornerPreference.DWMWCP_ROUND)
    {
        if (window == null) return false;

        if (!IsBackdropSupported()) return false;

        try
        {
            // EnsureHandle creates the native window if it does not exist yet, so this works
            // before the window is shown.
            var handle = new WindowInteropHelper(window).EnsureHandle();
            int pref = (int)cornerPreference;
            // Any return code other than 0 reports false.
            return DwmSetWindowAttribute(handle, DwmWindowAttribute.DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, sizeof(int)) == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool ApplyDarkFrame(Window window, int borderColor = 0x000000)
    {
        if (window == null) return false;

        if (!IsBackdropSupported()) return false;

        try
        {
            var handle = new WindowInteropHelper(window).EnsureHandle();

            int darkMode = 1;
            // The return values of these four calls are not checked. The method returns true once
            // all four were made without throwing.
            DwmSetWindowAttribute(handle, DwmWindowAttribute.DWMWA_USE_IMMERSIVE_DARK_MODE, ref darkMode, sizeof(int));

            // The default borderColor of 0 gives a black border. Caption and text are fixed to
            // black and white.
            DwmSetWindowAttribute(handle, DwmWindowAttribute.DWMWA_BORDER_COLOR, ref borderColor, sizeof(int));

            int captionColor = 0x000000;
            DwmSetWindowAttribute(handle, DwmWindowAttribute.DWMWA_CAPTION_COLOR, ref captionColor, sizeof(int));

            int textColor = 0xFFFFFF;
            DwmSetWindowAttribute(handle, DwmWindowAttribute.DWMWA_TEXT_COLOR, ref textColor, sizeof(int));

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool ApplyMica(Window window, bool useDarkMode = true)
    {
        return ApplyBackdrop(window, SystemBackdropType.Mica, useDarkMode);
    }

    public static bool ApplyAcrylic(Window window, bool useDarkMode = true)
    {
        return ApplyBackdrop(window, SystemBackdropType.Acrylic, useDarkMode);
    }

    public static bool ApplyTabbed(Window window, bool useDarkMode = true)
    {
        return ApplyBackdrop(window, SystemBackdropType.Tabbed, useDarkMode);
    }

    public static bool RemoveBackdrop(Window window)
    {
        return ApplyBackdrop(window, SystemBackdropType.None, false);
    }

    public static bool IsBackdropSupported()
    {
        try
        {
            var os = Environment.OSVersion;
            var version = os.Version;
            // Requires major version 10 or later and build 22000 or later, so build 19045 of
            // version 10 gives false.
            return version.Major >= 10 && version.Build >= 22000;
        }
        catch
        {
            return false;
        }
    }

    private static bool ApplyBackdrop(Window window, SystemBackdropType backdropType, bool useDarkMode)
    {
        if (window == null) return false;

        if (!IsBackdropSupported()) return false;

        try
        {
            var handle = new WindowInteropHelper(window).EnsureHandle();

            // Dark mode is set only for a real backdrop, so RemoveBackdrop leaves the current
            // dark-mode setting in place.
            if (backdropType != SystemBackdropType.None)
            {
                int darkMode = useDarkMode ? 1 : 0;
                DwmSetWindowAttribute(handle, DwmWindowAttribute.DWMWA_USE_IMMERSIVE_DARK_MODE, ref darkMode, sizeof(int));
            }

            int backdropValue = (int)backdropType;
            // Only this call's result is returned, so a failed dark-mode call does not change it.
            return DwmSetWindowAttribute(handle, DwmWindowAttribute.DWMWA_SYSTEMBACKDROP_TYPE, ref backdropValue, sizeof(int)) == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static void ApplyBackdropWithFallback(Window window, bool useDarkMode = true)
    {
        // Corners are applied first, whichever backdrop ends up winning.
        if (IsBackdropSupported())
        {
            ApplyRoundedCorners(window);
        }

        // The Wpf.Ui path is tried even where IsBackdropSupported is false; the native paths below
        // are not.
        if (_wpfUiAvailable && TryApplyWpfUiBackdrop(window, useDarkMode))
        {
            return;
        }

        if (!IsBackdropSupported()) return;

        // Tabbed is tried only when the Mica call fails, and its result is ignored.
        if (ApplyMica(window, useDarkMode))
        {
            return;
        }

        ApplyTabbed(window, useDarkMode);
    }

    private static bool TryApplyWpfUiBackdrop(Window window, bool useDarkMode)
    {
        if (!_wpfUiAvailable || _wpfUiBackdropType == null || _wpfUiThemeManagerType == null)
        {
            return false;
        }

        try
        {
            var handle = new WindowInteropHelper(window).EnsureHandle();

            // Methods are looked up by exact parameter types. A theme method that is not found is
            // skipped without failing.
            var applyThemeMethod = _wpfUiThemeManagerType.GetMethod("Apply", new[] { typeof(int), typeof(int) });
            if (applyThemeMethod != null)
            {
                // Theme is 1 when dark mode is requested and 0 otherwise.
                int theme = useDarkMode ? 1 : 0;
                int systemBackdrop = 2;
                // A null target invokes a static method. Exceptions thrown inside it arrive
                // wrapped in TargetInvocationException and are caught below.
                applyThemeMethod.Invoke(null, new object[] { theme, systemBackdrop });
            }

            var applyBackdropMethod = _wpfUiBackdropType.GetMethod("ApplyBackdrop", new[] { typeof(IntPtr), typeof(int) });
            if (applyBackdropMethod != null)
            {
                int backdropType = 2;
                applyBackdropMethod.Invoke(null, new object[] { handle, backdropType });
                // Success depends only on the backdrop method being found and invoked without
                // throwing, not on the theme step.
                return true;
            }

            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
