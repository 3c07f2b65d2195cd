/*
 * Declares a provider that returns sequences of physical-drive, logical-disk and disk-mapping data
 * records.
 */
using System.Collections.Generic;

namespace Calriza.MachineSetup.Storage
{
    public interface IDiskInfoProvider
    {
        IEnumerable<DiskDriveData> GetPhysicalDisks();
        IEnumerable<LogicalDiskData> GetLogicalDisks();
        IEnumerable<DiskMappingData> GetDiskPartitionMap();
    }
}
