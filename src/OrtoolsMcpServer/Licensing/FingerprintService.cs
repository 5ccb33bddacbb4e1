/*
 * Reads three machine identity parts once, using the method for the current operating system, and
 * hashes them into the fingerprint. A lazy field runs ReadHardware on first use, so GetFingerprint
 * and GetHardwareInfo share one cached reading for the life of the instance. Each part goes
 * through a local helper that swallows failures and records the part's name as missing. On macOS
 * one ioreg output feeds two parts, while Windows reads the registry and Linux reads files. The
 * parts are joined with '|' before hashing, and the machine name is hashed instead when all three
 * are empty.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace OrtoolsMcpServer.Licensing;

/// <summary>
/// Identifies this machine for node-locked licences: a lower-case SHA-256 of its machine id, CPU
/// identity and board identity. Only stable, world-readable sources are used, so the value is the
/// same on every call, start and user; parts that cannot be read are left empty and reported
/// under "Error" in the hardware info.
/// </summary>
public class FingerprintService
{
    /// <summary>
    /// Lazy uses its default thread-safe mode, so concurrent first callers still cause a single
    /// hardware read; the tuple order must match what ReadHardware returns.
    /// </summary>
    private readonly Lazy<(string MachineGuid, string CpuId, string MotherboardSerial, string Fingerprint, string? Error)> _hardware =
        new(ReadHardware);

    public string GetFingerprint() => _hardware.Value.Fingerprint;

    /// <summary>
    /// Combines the cached parts with values read fresh on each call (machine name, user name, OS,
    /// processor count); only the cached entries feed the fingerprint.
    /// </summary>
    public Dictionary<string, string> GetHardwareInfo()
    {
        var hardware = _hardware.Value;
        var info = new Dictionary<string, string>
        {
            ["MachineGuid"] = hardware.MachineGuid,
            ["CpuId"] = hardware.CpuId,
            ["MotherboardSerial"] = hardware.MotherboardSerial,
            ["Fingerprint"] = hardware.Fingerprint,
            ["MachineName"] = Environment.MachineName,
            ["UserName"] = Environment.UserName,
            ["OSVersion"] = RuntimeInformation.OSDescription,
            ["ProcessorCount"] = Environment.ProcessorCount.ToString()
        };
        if (hardware.Error != null)
        {
            info["Error"] = hardware.Error;
        }
        return info;
    }

    private static (string, string, string, string, string?) ReadHardware()
    {
        var missing = new List<string>();
        // Any exception or blank result yields an empty string and adds the name to missing;
        // values are trimmed first, so whitespace-only output also counts as missing.
        string Part(string name, Func<string?> read)
        {
            string? value = null;
            try { value = read()?.Trim(); } catch { }
            if (string.IsNullOrEmpty(value)) missing.Add(name);
            return value ?? string.Empty;
        }

        string machineGuid, cpuId, board;
        if (OperatingSystem.IsWindows())
        {
            machineGuid = Part("MachineGuid", () => Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null)?.ToString());
            // A null registry value concatenates as empty, so when both values are absent the
            // result is a lone space, which trims to empty and is reported as missing.
            cpuId = Part("CpuId", () => Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null) + " " +
                Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Identifier", null));
            // Null values join as empty, so a missing middle value gives two adjacent spaces, e.g.
            // "A  C"; all three missing trims to empty.
            board = Part("MotherboardSerial", () => string.Join(" ", new[] { "BaseBoardManufacturer", "BaseBoardProduct", "SystemProductName" }
                .Select(name => Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", name, null)?.ToString())));
        }
        else if (OperatingSystem.IsMacOS())
        {
            // ioreg runs once here, outside Part, so if it fails, platform is null and IoregValue
            // returns null for both parts that depend on it.
            var platform = Run("ioreg", "-rd1 -c IOPlatformExpertDevice");
            machineGuid = Part("MachineGuid", () => IoregValue(platform, "IOPlatformUUID"));
            cpuId = Part("CpuId", () => Run("sysctl", "-n machdep.cpu.brand_string"));
            board = Part("MotherboardSerial", () => IoregValue(platform, "IOPlatformSerialNumber"));
        }
        else
        {
            // Tries the two machine-id files in order and takes the first one with non-blank
            // content.
            machineGuid = Part("MachineGuid", () => new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" }
                .Where(File.Exists).Select(File.ReadAllText).FirstOrDefault(id => !string.IsNullOrWhiteSpace(id)));
            // Only the first processor block is read (lines up to the first blank line), so
            // per-core repeats never enter the value; the chosen keys' values are kept in file
            // order and joined with '|'.
            cpuId = Part("CpuId", () => string.Join("|", File.ReadLines("/proc/cpuinfo")
                .TakeWhile(line => line.Trim().Length > 0)
                .Select(line => line.Split(':', 2))
                .Where(kv => kv.Length == 2 && new[] { "vendor_id", "cpu family", "model", "stepping", "model name", "Serial", "CPU implementer", "CPU part" }.Contains(kv[0].Trim()))
                .Select(kv => kv[1].Trim())));
            board = Part("MotherboardSerial", () => string.Join(" ", new[] { "board_vendor", "board_name", "product_name" }
                .Select(name => Path.Combine("/sys/class/dmi/id", name)).Where(File.Exists).Select(path => File.ReadAllText(path).Trim())));
        }

        var source = machineGuid + "|" + cpuId + "|" + board;
        // The machine name is used only when every part is empty; if some parts are present, the
        // empty ones still hold their place between the separators, e.g. "id||board".
        if (machineGuid.Length == 0 && cpuId.Length == 0 && board.Length == 0)
        {
            source = Environment.MachineName;
        }
        // 32 hash bytes become 64 lower-case hex characters.
        var fingerprint = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
        var error = missing.Count > 0 ? $"Could not read: {string.Join(", ", missing)}" : null;
        return (machineGuid, cpuId, board, fingerprint, error);
    }

    /// <summary>
    /// Takes the first line that mentions the quoted key, keeps the text after its first '=', and
    /// strips spaces and quotes, so a line such as "key" = "value" yields value.
    /// </summary>
    private static string? IoregValue(string? ioreg, string key) =>
        ioreg?.Split('\n').FirstOrDefault(line => line.Contains($"\"{key}\""))?.Split('=', 2).ElementAtOrDefault(1)?.Trim().Trim('"');

    /// <summary>
    /// Returns the process's standard output, or null if it could not start or threw; ReadToEnd
    /// blocks until output closes, so the 5-second wait only bounds the exit after that.
    /// </summary>
    private static string? Run(string file, string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, UseShellExecute = false });
            var output = process?.StandardOutput.ReadToEnd();
            process?.WaitForExit(5000);
            return output;
        }
        catch
        {
            return null;
        }
    }
}
