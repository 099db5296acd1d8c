/*
 * Builds a device fingerprint from three pipe-joined parts: a CPU identifier, a machine id, and
 * the MAC of the first active non-loopback interface. IsValid accepts a match when at least two of
 * the three parts are equal. Each part is read through SafeRead, so a failing source turns into an
 * empty part instead of aborting. On macOS the parts come from sysctl and ioreg through
 * RunCommand. Elsewhere they come from /proc/cpuinfo and the machine-id files.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AlvoVia.Linux.Core;

public static class FingerprintGenerator
{
    /// <summary>Device binding string: "cpuId|machineId|mac".</summary>
    public static string Generate()
    {
        var cpu = SafeRead(GetCpuId);
        var machine = SafeRead(GetMachineId);
        var mac = SafeRead(GetMacAddress);
        return $"{cpu}|{machine}|{mac}";
    }

    /// <summary>
    /// Fuzzy match. Exact match yerine kadrajlı eşleştirme:
    /// en az 2/3 alan aynı ise license geçerli kabul edilir.
    /// </summary>
    public static bool IsValid(string stored, string current)
    {
        if (string.IsNullOrWhiteSpace(stored) || string.IsNullOrWhiteSpace(current))
            return false;

        var sParts = stored.Split('|');
        var cParts = current.Split('|');
        // Both strings must split into exactly three parts. For example, "a|b" is always invalid.
        if (sParts.Length != 3 || cParts.Length != 3) return false;

        int matched = 0;
        for (int i = 0; i < 3; i++)
        {
            // Empty stored parts never count as matches. Stored "c1||m1" against current "c1||m1"
            // matches 2 and passes, while stored "c1||" against "c1||" matches 1 and fails.
            if (!string.IsNullOrEmpty(sParts[i]) && sParts[i] == cParts[i])
                matched++;
        }
        return matched >= 2;
    }

    // ------- per-component generators -------

    private static string GetCpuId()
    {
        if (PlatformInfo.IsMac)
        {
            var brand = RunCommand("sysctl", "-n machdep.cpu.brand_string");
            if (string.IsNullOrWhiteSpace(brand))
                brand = RunCommand("sysctl", "-n hw.model");
            var count = RunCommand("sysctl", "-n hw.ncpu");
            // Brand, sysctl core count and the runtime processor count are hashed together into a
            // 16-hex-character value.
            return Sha256Short($"{brand?.Trim()}|{count?.Trim()}|{Environment.ProcessorCount}");
        }

        if (!File.Exists("/proc/cpuinfo")) return "";
        var lines = File.ReadAllLines("/proc/cpuinfo");
        // When /proc/cpuinfo has a Serial line with a colon, its value is returned raw and
        // unhashed. Otherwise the whole "model name" line plus the core count is hashed.
        var serial = lines.FirstOrDefault(l => l.StartsWith("Serial", StringComparison.OrdinalIgnoreCase));
        if (serial is not null)
        {
            var idx = serial.IndexOf(':');
            if (idx > 0) return serial.Substring(idx + 1).Trim();
        }
        var model = lines.FirstOrDefault(l => l.StartsWith("model name", StringComparison.OrdinalIgnoreCase)) ?? "";
        var cores = Environment.ProcessorCount;
        return Sha256Short($"{model}|{cores}");
    }

    private static string GetMachineId()
    {
        if (PlatformInfo.IsMac)
        {
            // IOPlatformUUID = I/O platform expert device, donanım izler
            var ioreg = RunCommand("ioreg", "-rd1 -c IOPlatformExpertDevice");
            if (!string.IsNullOrWhiteSpace(ioreg))
            {
                // The regex captures the quoted value after "IOPlatformUUID" =. Without a match
                // the part is empty.
                var match = Regex.Match(ioreg, "\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"");
                if (match.Success) return match.Groups[1].Value.Trim();
            }
            return "";
        }

        // The file order is the same as PassphraseStore.ReadMachineId. Here, though, read
        // exceptions are not caught locally and reach SafeRead.
        foreach (var candidate in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            if (File.Exists(candidate))
            {
                var v = File.ReadAllText(candidate).Trim();
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
        }
        return "";
    }

    private static string RunCommand(string file, string args)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = file,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            using var p = Process.Start(psi);
            if (p is null) return "";
            // Stdout is read to the end before waiting, so the 3-second WaitForExit only bounds
            // the time after output closes. Stderr is redirected but never read.
            var stdout = p.StandardOutput.ReadToEnd();
            p.WaitForExit(3000);
            return stdout;
        }
        catch
        {
            return "";
        }
    }

    private static string GetMacAddress()
    {
        try
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                         && n.OperationalStatus == OperationalStatus.Up
                         && n.GetPhysicalAddress().GetAddressBytes().Length > 0);
            // PhysicalAddress.ToString gives uppercase hex with no separators. No qualifying
            // interface gives an empty part.
            return nic?.GetPhysicalAddress().ToString() ?? "";
        }
        catch { return ""; }
    }

    private static string Sha256Short(string input)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // Keeps the first 16 hex characters, which are 8 of the 32 hash bytes.
        return Convert.ToHexString(hash)[..16];
    }

    private static string SafeRead(Func<string> fn)
    {
        // The failure is logged, and an empty string is returned so Generate still produces three
        // parts.
        try { return fn(); } catch (Exception ex) { Logger.Warn("Fingerprint component failed: " + ex.Message); return ""; }
    }
}
