/*
 * Turns sign-in autostart on or off and reports its state. On Windows it writes a value under the
 * current user's Run key, and on other systems it writes a .desktop file under the home folder.
 * Both hold the same command, which starts this executable with --tray.
 */
namespace Flex;

/// <summary>
/// Starts the server in tray mode when the user signs in: the HKCU Run key on Windows, an XDG
/// autostart entry elsewhere.
/// </summary>
internal static class Autostart {
    private const string RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string VALUE = "FlexServer";

    /// <summary>
    /// The path is quoted so that a folder with spaces survives in the Run value and the Exec line.
    /// </summary>
    private static string Command() => "\"" + Environment.ProcessPath + "\" --tray";

    private static string DesktopFile() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "autostart", "flex-server.desktop");

    private static bool Enabled() {
        if (OperatingSystem.IsWindows()) {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RUN_KEY);
            // Only checks that the value exists, not that it points at the current executable.
            return key?.GetValue(VALUE) != null;
        }
        return File.Exists(DesktopFile());
    }

    public static string Json() =>
        "{\"enabled\":" + (Enabled() ? 1 : 0) + ",\"command\":" + System.Text.Json.JsonSerializer.Serialize(Command()) + "}";

    /// <summary>"" on success, else the error.</summary>
    public static string Set(bool on) {
        try {
            if (OperatingSystem.IsWindows()) {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RUN_KEY);
                // Passing false to DeleteValue means a missing value does not throw.
                if (on) key.SetValue(VALUE, Command()); else key.DeleteValue(VALUE, false);
            } else if (on) {
                Directory.CreateDirectory(Path.GetDirectoryName(DesktopFile())!);
                File.WriteAllText(DesktopFile(), "[Desktop Entry]\nType=Application\nName=" + Version.Product + "\nExec=" + Command() + "\nX-GNOME-Autostart-enabled=true\n");
            } else {
                // Deleting a .desktop file that is not there does not throw.
                File.Delete(DesktopFile());
            }
            return "";
        } catch (Exception e) { return e.Message; }
    }
}
