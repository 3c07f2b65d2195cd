using System;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace MachineSetup.Utils
{
    /// <summary>
    /// The system disk's bus and the sector size that Windows' NVMe driver reports, which SQL
    /// Server 2008 R2 needs forced to 4 KB or less.
    /// </summary>
    public static class DiskUtils
    {
        private const string StornvmeDeviceKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\stornvme\Parameters\Device";
        private const string ForcedSectorSizeValue = "ForcedPhysicalSectorSizeInBytes";
        private const int NvmeBusType = 17;

        /// <summary>
        /// Whether the disk that holds Windows sits on the NVMe bus (storage WMI, MSFT_Disk).
        /// </summary>
        public static bool IsSystemDiskNvme()
        {
            using (var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT BusType FROM MSFT_Disk WHERE IsSystem = TRUE"))
            {
                return searcher.Get().Cast<ManagementObject>().Any(disk => Convert.ToInt32(disk["BusType"]) == NvmeBusType);
            }
        }

        /// <summary>
        /// The forced sector size setting, null when it is not set.
        /// </summary>
        public static string GetForcedSectorSize()
        {
            var value = Registry.GetValue(StornvmeDeviceKey, ForcedSectorSizeValue, null);
            return value is string[] values ? string.Join(" ", values) : value?.ToString();
        }

        /// <summary>
        /// Forces every NVMe disk to report at most 4095 bytes a sector; takes effect after a
        /// restart.
        /// </summary>
        public static void SetForcedSectorSize()
        {
            Registry.SetValue(StornvmeDeviceKey, ForcedSectorSizeValue, new[] { "* 4095" }, RegistryValueKind.MultiString);
        }
    }
}
