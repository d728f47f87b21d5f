using System;
using System.Collections.Generic;
using System.Management;

namespace ZENBERA.NLM
{
    /// <summary>
    /// Reads this PC's identifiers for the licence requests. Each identifier that can't be read
    /// (no WMI, as under Mono) is "".
    /// </summary>
    public static class SystemIdUtils
    {
        public static LicenseAPI.PCInfomation GetPCInfomation()
        {
            return new LicenseAPI.PCInfomation
            {
                BaseBoardSerial = Read(() => Query("Win32_BaseBoard", "SerialNumber")),
                ProcessorID = Read(() => Query("Win32_Processor", "ProcessorId")),
                RAMSerial = Read(() => Query("Win32_PhysicalMemory", "SerialNumber")),
                OSSerial = Read(() => Query("Win32_OperatingSystem", "SerialNumber")),
                HDDSerial = Read(() => Query("Win32_DiskDrive", "SerialNumber")),
                PCName = Environment.MachineName,
                Username = Environment.UserName,
                TimeZone = TimeZoneInfo.Local.Id,
                Version = typeof(SystemIdUtils).Assembly.GetName().Version.ToString(),
            };
        }

        private static string Read(Func<string> query)
        {
            try
            {
                return query();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The property of every instance of a WMI class, trimmed and joined with ';' (a PC has
        /// several drives and memory modules).
        /// </summary>
        private static string Query(string wmiClass, string property)
        {
            var values = new List<string>();
            using (var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}"))
            {
                foreach (var item in searcher.Get())
                {
                    var value = item[property]?.ToString().Trim();
                    if (!string.IsNullOrEmpty(value)) values.Add(value);
                }
            }
            return string.Join(";", values);
        }
    }
}
