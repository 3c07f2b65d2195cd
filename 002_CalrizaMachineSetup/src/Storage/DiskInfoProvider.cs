using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace Calriza.MachineSetup.Storage
{
    public class DiskDriveData
    {
    }

    public class LogicalDiskData
    {
    }

    /// <summary>
    /// A logical disk (e.g. "\"D:\"", as WMI quotes it) on a partition of a physical disk.
    /// </summary>
    public class DiskMappingData
    {
        public string LogicalDisk { get; set; }
        public int PhysicalDiskIndex { get; set; }
    }

    /// <summary>
    /// Disks as Windows Management Instrumentation sees them.
    /// </summary>
    public class DiskInfoProvider : IDiskInfoProvider
    {
        private static IEnumerable<ManagementObject> Query(string wql)
        {
            using (var searcher = new ManagementObjectSearcher(wql))
                return searcher.Get().Cast<ManagementObject>().ToList();
        }

        public IEnumerable<DiskDriveData> GetPhysicalDisks()
        {
            return Query("SELECT DeviceID FROM Win32_DiskDrive").Select(x => new DiskDriveData()).ToList();
        }

        public IEnumerable<LogicalDiskData> GetLogicalDisks()
        {
            return Query("SELECT DeviceID FROM Win32_LogicalDisk").Select(x => new LogicalDiskData()).ToList();
        }

        /// <summary>
        /// From references such as Win32_DiskPartition.DeviceID="Disk #1, Partition #0" and
        /// Win32_LogicalDisk.DeviceID="D:".
        /// </summary>
        public IEnumerable<DiskMappingData> GetDiskPartitionMap()
        {
            return Query("SELECT * FROM Win32_LogicalDiskToPartition").Select(x =>
            {
                var partition = (string)x["Antecedent"];
                var logicalDisk = (string)x["Dependent"];
                return new DiskMappingData
                {
                    PhysicalDiskIndex = int.Parse(Regex.Match(partition, @"Disk #(\d+)").Groups[1].Value),
                    LogicalDisk = logicalDisk.Substring(logicalDisk.IndexOf("DeviceID=", StringComparison.Ordinal) + "DeviceID=".Length)
                };
            }).ToList();
        }
    }
}
