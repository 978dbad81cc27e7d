using System.Runtime.InteropServices;

namespace Flex;

/// <summary>
/// The Windows build is a windowed program, so console mode has to ask for a console: the
/// parent's when started from one, else a new window. Elsewhere the terminal is already there.
/// </summary>
internal static class ConsoleHost {
    private const int ATTACH_PARENT_PROCESS = -1;

    [DllImport("kernel32.dll")] private static extern bool AttachConsole(int processId);
    [DllImport("kernel32.dll")] private static extern bool AllocConsole();

    public static void Ensure(bool console) {
        if (!console || !OperatingSystem.IsWindows()) return;
        if (!AttachConsole(ATTACH_PARENT_PROCESS)) AllocConsole();
    }
}
