/*
 * Reports whether the process runs on macOS.
 */
namespace AlvoVia.Linux.Core;

public static class PlatformInfo
{
    public static bool IsMac => OperatingSystem.IsMacOS();
}
