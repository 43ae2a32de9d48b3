using System;
using System.Runtime.InteropServices;

namespace CourierCli.Helpers;

public static class EnvironmentHelper
{
    /// <summary>
    /// Detects whether the current environment is headless (no display).
    /// </summary>
    public static bool IsHeadless()
    {
        // Windows always counts as having a display, even over a remote shell.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Windows typically has a GUI; assume non-headless
            return false;
        }

        // On macOS only an SSH session counts as headless; DISPLAY is not checked there.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // macOS: check for SSH env var as proxy for headless
            return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SSH_CONNECTION"));
        }

        // Linux: check DISPLAY and WAYLAND_DISPLAY
        var display = Environment.GetEnvironmentVariable("DISPLAY");
        var waylandDisplay = Environment.GetEnvironmentVariable("WAYLAND_DISPLAY");

        // Any other platform is headless only when neither X11 nor Wayland variables are set;
        // either one set means a display is available.
        return string.IsNullOrEmpty(display) && string.IsNullOrEmpty(waylandDisplay);
    }
}
