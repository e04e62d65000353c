using System;
using System.Collections.Generic;
using System.Linq;

namespace GaldaRex
{
    /// <summary>
    /// One port-knocking packet: ICMP with Value as the payload size, or TCP/UDP with Value as the port.
    /// </summary>
    public sealed class KnockStep
    {
        public string Protocol { get; set; }
        public int Value { get; set; }

        public override string ToString()
        {
            return Protocol + " " + Value;
        }
    }

    /// <summary>
    /// A connection as the administrator saved it. A new profile gets a new unique Id, which
    /// export keeps and import matches on.
    /// </summary>
    public sealed class ConnectionProfile
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; }
        public string Host { get; set; }
        public int RdpPort { get; set; } = 3389;
        public string SmbPath { get; set; }
        public bool ShowRdp { get; set; } = true;
        public bool ShowSmb { get; set; } = true;
        public string RdpUsername { get; set; }
        public string RdpPassword { get; set; }
        public string SmbUsername { get; set; }
        public string SmbPassword { get; set; }
        public List<KnockStep> Steps { get; set; } = new List<KnockStep>();
        public int StepDelayMs { get; set; } = 1000;
        public int PacketTimeoutMs { get; set; } = 1000;

        /// <summary>
        /// A deep copy with the same Id: the steps are copied too.
        /// </summary>
        public ConnectionProfile Clone()
        {
            var copy = (ConnectionProfile)MemberwiseClone();
            copy.Steps = (Steps ?? new List<KnockStep>()).Select(s => new KnockStep { Protocol = s.Protocol, Value = s.Value }).ToList();
            return copy;
        }
    }

    public sealed class AppConfig
    {
        public string PasswordHash { get; set; }
        public List<ConnectionProfile> Connections { get; set; } = new List<ConnectionProfile>();
    }
}
