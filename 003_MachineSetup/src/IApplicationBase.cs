namespace MachineSetup
{
    /// <summary>
    /// A product found through its entry in Add/Remove programs; ApplicationBase extends it.
    /// </summary>
    public interface IApplicationBase
    {
        /// <summary>
        /// The product's DisplayName in Add/Remove programs, null when it is not installed.
        /// </summary>
        string GetInstalledDisplayName();
    }
}
