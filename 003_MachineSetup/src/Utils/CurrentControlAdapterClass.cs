namespace MachineSetup.Utils
{
    /// <summary>
    /// A network adapter's numbered key under the network class in CurrentControlSet\Control\Class,
    /// held as a full key path like NetworkAdapterClass.
    /// </summary>
    public class CurrentControlAdapterClass
    {
        public CurrentControlAdapterClass(string registryKey)
        {
        }
    }
}
