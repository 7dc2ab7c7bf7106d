// Stand-in for the TIA Portal Openness API: network interfaces, their nodes and ports, subnets.
// See Core.cs.
using System.Collections.Generic;
using System.Linq;

namespace Siemens.Engineering.HW
{
    public partial class Node : EngineeringObject
    {
        public Subnet ConnectedSubnet
        {
            get
            {
                // A node names its subnet; the subnet is the project's one of that name.
                string name = Get<string>("ConnectedSubnet");
                if (name == null) return null;
                return StandinTable.ProjectOf(this)?.Subnets.Find(name);
            }
        }
    }

    public partial class Subnet : EngineeringObject { }
    public class SubnetComposition : EngineeringComposition<Subnet> { }

    public partial class NetworkPort : EngineeringObject { }
}

namespace Siemens.Engineering
{
    public partial class Project
    {
        public HW.SubnetComposition Subnets { get { return Composition<HW.SubnetComposition>("Subnets"); } }
    }
}

namespace Siemens.Engineering.HW.Features
{
    /// <summary>The network interface service of a device item.</summary>
    public partial class NetworkInterface : EngineeringObject
    {
        public IEnumerable<Node> Nodes { get { return Group("Nodes").OfType<Node>().ToList(); } }
        public IEnumerable<NetworkPort> Ports { get { return Group("Ports").OfType<NetworkPort>().ToList(); } }
    }
}
