// Stand-in for the system identifiers of the SoftwareKey licensing client: an identifier is a type
// name and a value, made by an algorithm from this computer.
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace com.softwarekey.Client.Licensing
{
    public class SystemIdentifier
    {
        public SystemIdentifier(string type, string value)
        {
            Type = type;
            Value = value;
        }

        public string Type { get; }

        public string Value { get; }

        public static bool operator ==(SystemIdentifier a, SystemIdentifier b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null) return false;
            return a.Type == b.Type && a.Value == b.Value;
        }

        public static bool operator !=(SystemIdentifier a, SystemIdentifier b) => !(a == b);

        public override bool Equals(object obj) => obj is SystemIdentifier other && this == other;

        public override int GetHashCode() => (Type + "|" + Value).GetHashCode();
    }

    public abstract class SystemIdentifierAlgorithm
    {
        public abstract List<SystemIdentifier> GetIdentifiers();
    }

    /// <summary>
    /// One identifier for each network card's physical address.
    /// </summary>
    public class NicIdentifierAlgorithm : SystemIdentifierAlgorithm
    {
        public override List<SystemIdentifier> GetIdentifiers()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(a => a.Length > 0)
                .Distinct()
                .Select(a => new SystemIdentifier("NicIdentifier", a))
                .ToList();
        }
    }
}
