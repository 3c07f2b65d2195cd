/*
 * Holds one supernode record as settable properties with no behaviour; strings start empty, flags
 * false and times at DateTime.MinValue.
 */
namespace N2NManager.Edge
{
    using System;

    public class Supernode
    {
        /// <summary>
        /// Without an initializer this defaults to PacketType.begin, the enum's first member.
        /// </summary>
        public PacketType Type { get; set; }
        public int Tag { get; set; } = 0;
        // details
        public string Version { get; set; } = "";
        public bool Purgeable { get; set; } = false;
        public bool Current { get; set; } = false;
        public string Macaddr { get; set; } = "";
        public string Sockaddr { get; set; } = "";
        public string Selection { get; set; } = "";
        public DateTime LastSeen { get; set; } = DateTime.MinValue;
        public DateTime Uptime { get; set; } = DateTime.MinValue;
    }
}
