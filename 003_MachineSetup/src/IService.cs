namespace MachineSetup
{
    /// <summary>
    /// A product that runs as a Windows service; ServiceBase extends it.
    /// </summary>
    public interface IService
    {
        /// <summary>
        /// The service's (key) name as ServiceHelper.ListAllServices gives it, null when it is not
        /// installed.
        /// </summary>
        string GetServiceDisplayName();
    }
}
