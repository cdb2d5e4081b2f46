// Stand-in for the host library's common helpers: only the members that the view calls.
using System.Diagnostics;

namespace ServiceLib.Common;

public static class Utils
{
    public static bool IsAdministrator() => Environment.IsPrivilegedProcess;
}

public static class ProcUtils
{
    /// <summary>Opens a URL or file through the OS shell; a failure is swallowed.</summary>
    public static void ProcessStart(string fileName)
    {
        try
        {
            Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }
}

public static class Extension
{
    public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);

    public static bool IsNotEmpty(this string? value) => !string.IsNullOrEmpty(value);
}
