/*
 * Collects hardware identifiers for each operating system and combines them into a hashed machine
 * fingerprint. The getters branch on Windows and Linux, some also on macOS, and read values
 * through shell commands, sysfs files or ioreg. The private helpers return UNKNOWN when a command
 * or read throws, and the getters do the same when no platform matches. GenerateHardwareID calls
 * six getters and hashes their joined output, so a change in any one of them changes the ID.
 * CsrGenerator also calls GetMotherboardSerial.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Setup.Core.Licences.Client;

public class SystemHelper
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformation(IntPtr buffer, ref int returnLength);

    private enum LOGICAL_PROCESSOR_RELATIONSHIP
    {
        RelationProcessorCore, RelationNumaNode, RelationCache, RelationProcessorPackage, RelationGroup, RelationAll
    };

    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_LOGICAL_PROCESSOR_INFORMATION
    {
        public IntPtr ProcessorMask;
        public LOGICAL_PROCESSOR_RELATIONSHIP Relationship;
        public PROCESSORCORE ProcessorCore;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESSORCORE
    {
        public byte Flags;
    }

    /// <summary>
    /// On macOS the result is the IOPlatformUUID property taken from ioreg output.
    /// </summary>
    public static string GetMotherboardSerial()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return RunCommand("wmic baseboard get SerialNumber");
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return ReadFile("/sys/class/dmi/id/board_serial");
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return ReadIoregPlatformProperty("IOPlatformUUID");

        return "UNKNOWN";
    }

    public static string GetCPUSerial()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return RunCommand("wmic cpu get ProcessorId");
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return RunCommand("cat /proc/cpuinfo | grep 'Serial' | awk '{print $3}'");

        return "UNKNOWN";
    }

    public static string GetBiosSerial()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return RunCommand("wmic bios get SerialNumber");
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return ReadFile("/sys/class/dmi/id/bios_serial");
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return ReadIoregPlatformProperty("IOPlatformSerialNumber");

        return "UNKNOWN";
    }

    public static string GetDiskSerial()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return RunCommand("wmic diskdrive get SerialNumber");
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return RunCommand("lsblk -o SERIAL -dn");

        return "UNKNOWN";
    }

    public static string GetMacAddress()
    {
        // The first interface that is up wins, in the order the OS lists them.
        // PhysicalAddress.ToString gives hex digits without separators, such as 001A2B3C4D5E. A
        // null from FirstOrDefault means no interface is up, and it maps to UNKNOWN.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
            .Select(nic => nic.GetPhysicalAddress().ToString())
            .FirstOrDefault() ?? "UNKNOWN";
    }

    public static string GetTPMIdentifier()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return RunCommand("powershell -Command \"(Get-WmiObject -Namespace 'Root\\CIMv2\\Security\\MicrosoftTpm' -Class Win32_Tpm).ManufacturerID\"");
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return RunCommand("cat /sys/class/tpm/tpm0/device/description");

        return "UNKNOWN";
    }

    public static string GenerateHardwareID()
    {
        // The six values are joined with no separators, so the pieces can't be told apart
        // afterwards.
        string hwData = GetMotherboardSerial() + GetCPUSerial() + GetBiosSerial() +
                        GetDiskSerial() + GetMacAddress() + GetTPMIdentifier();

        using (SHA256 sha256 = SHA256.Create())
            return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(hwData))).Replace("-", "").ToLower();
    }

    private static string RunCommand(string command)
    {
        try
        {
            using var process = new Process();
            // Windows runs the command through cmd /c. Other systems run it through bash -c with
            // the command in double quotes, so a pipeline runs as one shell line.
            process.StartInfo.FileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "cmd.exe" : "/bin/bash";
            process.StartInfo.Arguments = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "/c " + command : "-c \"" + command + "\"";
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.UseShellExecute = false;
            process.Start();

            // All output is read before WaitForExit, so the child can't block on a full stdout
            // pipe.
            string output = process.StandardOutput.ReadToEnd();
            // Only the first remaining line is kept. Trim also removes the carriage return that
            // CRLF output leaves on that line.
            process.WaitForExit();

            // Only wmic prints a header line above the value.
            return output.Split('\n').Skip(command.StartsWith("wmic ", StringComparison.Ordinal) ? 1 : 0).FirstOrDefault()?.Trim() ?? "UNKNOWN";
        }
        catch
        {
            // Any failure to start or read the process gives UNKNOWN, so callers get no exception
            // from here.
            return "UNKNOWN";
        }
    }

    private static string ReadIoregPlatformProperty(string property)
    {
        try
        {
            // ioreg is started directly, without a shell, and each argument is passed on its own.
            using var process = Process.Start(new ProcessStartInfo("/usr/sbin/ioreg")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "-rd1", "-c", "IOPlatformExpertDevice" },
            });

            if (process == null)
                return "UNKNOWN";

            string output = process.StandardOutput.ReadToEnd();
            // Standard error is redirected and read to the end, so none of its output is left
            // unread.
            _ = process.StandardError.ReadToEnd();
            process.WaitForExit();

            // Looks for a line that starts with the quoted name, such as "IOPlatformUUID" = "ABC".
            // The text after the first = is trimmed and its quotes are stripped, giving ABC. The
            // first matching line decides, and an empty value gives UNKNOWN.
            string key = $"\"{property}\"";
            foreach (string line in output.Split('\n'))
            {
                string trimmed = line.Trim();
                if (!trimmed.StartsWith(key, StringComparison.Ordinal))
                    continue;
                int eq = trimmed.IndexOf('=');
                if (eq < 0)
                    continue;
                string value = trimmed[(eq + 1)..].Trim().Trim('"');
                return value.Length > 0 ? value : "UNKNOWN";
            }
        }
        catch
        {
        }

        return "UNKNOWN";
    }

    /// <summary>
    /// A missing file or a read error gives UNKNOWN. An existing empty file gives an empty string.
    /// </summary>
    private static string ReadFile(string path)
    {
        try
        {
            if (File.Exists(path))
                return File.ReadAllText(path).Trim();
        }
        catch
        {
        }
        return "UNKNOWN";
    }

    public static int GetTotalRamInGB()
    {
        // Decimal division followed by rounding: 15.6 GB gives 16. Math.Round on decimal rounds
        // halves to even, so 2.5 gives 2.
        return (int)Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (decimal)(1024 * 1024 * 1024));
    }
}
