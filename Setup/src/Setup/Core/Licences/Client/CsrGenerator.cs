/*
 * Builds a Base64 string of UTF-8 text made of semicolon-separated key=value pairs for this
 * machine: name, processor count, memory in whole GB, OS description, board serial from
 * SystemHelper, and the current UTC ticks. Because of the ticks, two calls give different strings.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Setup.Core.Licences.Client;

public class CsrGenerator
{
    public static string GenerateCsr()
    {
        var nodeId = Environment.MachineName;
        var cores = Environment.ProcessorCount;
        var ram = GetTotalRamInGB();
        var osInfo = RuntimeInformation.OSDescription;
        var serial = SystemHelper.GetMotherboardSerial();

        var csrData = $"NodeId={nodeId};Cores={cores};RAM={ram};OS={osInfo};MotherboardId={serial};Timestamp={DateTime.UtcNow.Ticks}";
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(csrData));
    }

    private static int GetTotalRamInGB()
    {
        // Integer division truncates: 16.9 GB available gives 16, while
        // SystemHelper.GetTotalRamInGB rounds the same value to 17.
        return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024 * 1024));
    }
}
