namespace MachineSetup.Utils
{
    /// <summary>
    /// Inbound allow rules of Windows Firewall, through netsh; a rule is added once. True when the
    /// rule is there.
    /// </summary>
    public static class FirewallHelper
    {
        public static bool AddFirewallException(string name, string programPath, string description)
        {
            return AddRule(name, string.Format("program=\"{0}\"", programPath), description);
        }

        public static bool AddFirewallException(string name, int port, string description)
        {
            return AddRule(name, string.Format("protocol=TCP localport={0}", port), description);
        }

        private static bool AddRule(string name, string match, string description)
        {
            if (RuleExists(name)) return true;

            OsUtils.RunTool("netsh", string.Format("advfirewall firewall add rule name=\"{0}\" dir=in action=allow enable=yes {1}{2}",
                name, match, description == null ? string.Empty : string.Format(" description=\"{0}\"", description)), out _);
            return RuleExists(name);
        }

        private static bool RuleExists(string name)
        {
            return OsUtils.RunTool("netsh", string.Format("advfirewall firewall show rule name=\"{0}\"", name), out _) == 0;
        }
    }
}
