namespace Calriza.MachineSetup
{
    /// <summary>
    /// Protokol VPN veze; vrijednosti (0 = udp, 1 = tcp) su i brojevi u Cybevex.startup.json.
    /// </summary>
    public enum VpnProtokol
    {
        udp = 0,
        tcp = 1
    }

    /// <summary>
    /// Verzija SQL servera; vrijednosti su brojevi u Cybevex.startup.json.
    /// </summary>
    public enum SqlServerVersion
    {
        Sql2005 = 0,
        Sql2008R2 = 1,
        Sql2022 = 2,
        Auto = 3
    }
}
