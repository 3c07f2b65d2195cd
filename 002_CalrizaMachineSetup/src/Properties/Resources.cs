namespace Calriza.MachineSetup.Properties
{
    /// <summary>
    /// The program's resources; the log4net configuration is the one MachineSetup embeds.
    /// </summary>
    internal static class Resources
    {
        internal static byte[] log4netconfig => global::MachineSetup.Properties.Resources.log4netconfig;
    }
}
