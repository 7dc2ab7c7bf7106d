// Stand-in for the TIA Portal Openness API: the communication connections of a CPU or CP
// (Siemens.Engineering.HW.CommunicationConnections). Not the real API; see Core.cs.
//
// In the state file a connection sits under <Connections> of the CommunicationManagement service of
// its item, one element per kind (S7Connection, TcpConnection, ...); its ends are named by path
// (LocalTarget="PLC_1/PLC_1", LocalInterface="PLC_1/PLC_1/PROFINET interface_1", the same for the
// partner). A subnet's NetType (Ethernet when not given, Profibus, Ptp) decides which kinds it carries.
using System;
using System.Linq;
using Siemens.Engineering.HW.Features;

namespace Siemens.Engineering.HW.CommunicationConnections
{
    public enum ConnectionType { S7Connection, TcpConnection, IsoOnTcpConnection, IsoConnection, PtpConnection, UdpConnection, FdlConnection, HmiConnection }

    /// <summary>The service of an item that configures connections (a CPU, a CP).</summary>
    public class CommunicationManagement : EngineeringObject
    {
        public ConnectionComposition Connections { get { return Composition<ConnectionComposition>("Connections"); } }
        public DeviceItem OwnedBy { get { return Parent as DeviceItem; } }
    }

    public class ConnectionComposition : EngineeringComposition<Connection>
    {
        /// <summary>
        /// A new connection of kind T from the local node to the partner item over the partner node. Both
        /// nodes must sit on one subnet that carries the kind; it gets the Portal's default name
        /// ("S7_Connection_2") and the next free local ID of its owner.
        /// </summary>
        public Connection Create<T>(Node local, DeviceItem partnerItem, Node partner) where T : Connection, new()
        {
            string method = "Error when calling method 'Create' of type '" + GetType().FullName + "'. ";
            if (local == null || partner == null || partnerItem == null)
                throw new EngineeringTargetInvocationException(method + "A connection needs a local node, a partner item and a partner node.");
            var subnet = local.ConnectedSubnet;
            if (subnet == null || partner.ConnectedSubnet == null || partner.ConnectedSubnet.Name != subnet.Name)
                throw new EngineeringTargetInvocationException(method + "The nodes '" + local.Name + "' and '" + partner.Name + "' are not on one subnet.");
            var kind = (ConnectionType)Enum.Parse(typeof(ConnectionType), typeof(T).Name);
            string net = subnet.Get<string>("NetType") ?? "Ethernet";
            bool carried;
            switch (kind)
            {
                case ConnectionType.FdlConnection: carried = net == "Profibus"; break;
                case ConnectionType.PtpConnection: carried = net == "Ptp"; break;
                case ConnectionType.S7Connection: case ConnectionType.HmiConnection: carried = net != "Ptp"; break;
                default: carried = net == "Ethernet"; break;
            }
            if (!carried)
                throw new EngineeringTargetInvocationException(method + "A " + kind + " cannot run over the " + net + " subnet '" + subnet.Name + "'.");
            var owner = (CommunicationManagement)Owner;
            string stem = kind.ToString().Replace("Connection", "") + "_Connection_";
            int n = 1;
            while (Items.OfType<Connection>().Any(c => c.Get<string>("LocalConnectionName") == stem + n)) n++;
            int id = 1;
            while (Items.OfType<Connection>().Any(c => c.Get<int>("LocalId") == id)) id++;
            var made = new T();
            made.Set("LocalConnectionName", stem + n);
            made.Set("ConnectionType", kind.ToString());
            made.Set("IsValid", true);
            made.Set("LocalId", id);
            made.Set("LocalTarget", StandinHw.PathOf(owner.OwnedBy));
            made.Set("LocalInterface", StandinHw.PathOf((local.Parent as NetworkInterface)?.OwnedBy));
            made.Set("LocalSubnetName", subnet.Name);
            made.Set("PartnerTarget", StandinHw.PathOf(partnerItem));
            made.Set("PartnerInterface", StandinHw.PathOf((partner.Parent as NetworkInterface)?.OwnedBy));
            made.Set("PartnerSubnetName", partner.ConnectedSubnet.Name);
            return Owner.Add(GroupName, made);
        }
    }

    /// <summary>A connection; its ends are the items its path attributes name.</summary>
    public class Connection : EngineeringObject
    {
        public ConnectionType ConnectionType { get { return Get<ConnectionType>("ConnectionType"); } }
        public bool IsValid { get { return Get<bool>("IsValid"); } }
        public DeviceItem LocalInterface { get { return StandinHw.ItemAt(this, Get<string>("LocalInterface")); } }
        public string LocalSubnetName { get { return Get<string>("LocalSubnetName"); } }
        public DeviceItem LocalTarget { get { return StandinHw.ItemAt(this, Get<string>("LocalTarget")); } }
        public DeviceItem PartnerInterface { get { return StandinHw.ItemAt(this, Get<string>("PartnerInterface")); } }
        public string PartnerSubnetName { get { return Get<string>("PartnerSubnetName"); } }
        public DeviceItem PartnerTarget { get { return StandinHw.ItemAt(this, Get<string>("PartnerTarget")); } }
    }

    public class S7Connection : Connection { }
    public class TcpConnection : Connection { }
    public class IsoOnTcpConnection : Connection { }
    public class IsoConnection : Connection { }
    public class PtpConnection : Connection { }
    public class UdpConnection : Connection { }
    public class FdlConnection : Connection { }
    public class HmiConnection : Connection { }
}
