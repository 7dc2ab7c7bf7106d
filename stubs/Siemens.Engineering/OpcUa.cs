// Stand-in for the TIA Portal Openness API: the OPC UA server of a PLC: the provider with
// its server interfaces, SIMATIC interfaces and reference namespaces (export/import of their XML),
// the access control of the server, and the OPC UA users of the CPU. Not the real API; see Core.cs.
using System.IO;
using System.Security;
using System.Xml;
using System.Xml.Linq;
using Siemens.Engineering.SW.OpcUa.AccessControl;

namespace Siemens.Engineering.SW.OpcUa
{
    /// <summary>The OPC UA service of a PLC's software.</summary>
    public class OpcUaProvider : EngineeringObject
    {
        public OpcUaCommunicationGroup CommunicationGroup { get { return Child<OpcUaCommunicationGroup>("CommunicationGroup") ?? Add("CommunicationGroup", new OpcUaCommunicationGroup()); } }
    }

    public class OpcUaCommunicationGroup : EngineeringObject
    {
        public ServerInterfaceGroup ServerInterfaceGroup { get { return Child<ServerInterfaceGroup>("ServerInterfaceGroup") ?? Add("ServerInterfaceGroup", new ServerInterfaceGroup()); } }
    }

    public class ServerInterfaceGroup : EngineeringObject
    {
        public ServerInterfaceComposition ServerInterfaces { get { return Composition<ServerInterfaceComposition>("ServerInterfaces"); } }
        public EngineeringComposition<SimaticInterface> SimaticInterfaces { get { return Composition<EngineeringComposition<SimaticInterface>>("SimaticInterfaces"); } }
        public ReferenceNamespaceComposition ReferenceNamespaces { get { return Composition<ReferenceNamespaceComposition>("ReferenceNamespaces"); } }
        public OpcUaAccessControl AccessControl { get { return Child<OpcUaAccessControl>("AccessControl"); } }
    }

    /// <summary>An interface whose XML is kept as its document: Export writes it, an import replaces it.</summary>
    public class OpcUaInterface : EngineeringObject
    {
        public void Export(FileInfo path) { Export(path, ExportOptions.None); }

        internal void Read(FileInfo path, string method)
        {
            if (!path.Exists) throw new EngineeringTargetInvocationException("Error when calling method '" + method + "' of type '" + GetType().FullName + "'. The file '" + path.FullName + "' does not exist.");
            try { XDocument.Load(path.FullName); }
            catch (XmlException ex) { throw new EngineeringTargetInvocationException("Error when calling method '" + method + "' of type '" + GetType().FullName + "'. " + ex.Message); }
            Document = File.ReadAllText(path.FullName);
        }
    }

    public class ServerInterface : OpcUaInterface
    {
        public void Import(FileInfo path) { Read(path, "Import"); }
    }

    public class SimaticInterface : OpcUaInterface { }

    public class ReferenceNamespace : OpcUaInterface { }

    public class ServerInterfaceComposition : EngineeringComposition<ServerInterface>
    {
        public new ServerInterface Create(string name)
        {
            if (Find(name) != null) throw new EngineeringTargetInvocationException("Error when calling method 'Create' of type '" + GetType().FullName + "'. An interface named '" + name + "' already exists.");
            return base.Create(name);
        }
    }

    public class ReferenceNamespaceComposition : EngineeringComposition<ReferenceNamespace>
    {
        public ReferenceNamespace Create(string name, FileInfo nodeset)
        {
            if (Find(name) != null) throw new EngineeringTargetInvocationException("Error when calling method 'Create' of type '" + GetType().FullName + "'. A namespace named '" + name + "' already exists.");
            var made = new ReferenceNamespace();
            made.Name = name;
            made.Read(nodeset, "Create");
            return Owner.Add(GroupName, made);
        }
    }
}

namespace Siemens.Engineering.SW.OpcUa.AccessControl
{
    /// <summary>The role mapping and namespace restrictions of the OPC UA server.</summary>
    public class OpcUaAccessControl : EngineeringObject
    {
        public EngineeringComposition<RoleMapping> RoleMappings { get { return Composition<EngineeringComposition<RoleMapping>>("RoleMappings"); } }
        public EngineeringComposition<NamespaceAccessRestriction> NamespaceAccessRestrictions { get { return Composition<EngineeringComposition<NamespaceAccessRestriction>>("NamespaceAccessRestrictions"); } }
    }

    public class RoleMapping : EngineeringObject
    {
        public string RoleId { get { return Get<string>("RoleId"); } }
        public string DefinedInNamespace { get { return Get<string>("DefinedInNamespace"); } }
        public string ProjectRole { get { return Get<string>("ProjectRole"); } }
        public EngineeringComposition<NamespacePermission> NamespacePermissions { get { return Composition<EngineeringComposition<NamespacePermission>>("NamespacePermissions"); } }
    }

    public class NamespacePermission : EngineeringObject
    {
        public string NamespaceUri { get { return Get<string>("NamespaceUri"); } }
        public int NamespaceIndex { get { return Get<int>("NamespaceIndex"); } }
        public bool Browse { get { return Get<bool>("Browse"); } }
        public bool Read { get { return Get<bool>("Read"); } }
        public bool Write { get { return Get<bool>("Write"); } }
        public bool Call { get { return Get<bool>("Call"); } }
        public bool ReceiveEvents { get { return Get<bool>("ReceiveEvents"); } }
    }

    public class NamespaceAccessRestriction : EngineeringObject
    {
        public string NamespaceUri { get { return Get<string>("NamespaceUri"); } }
        public int NamespaceIndex { get { return Get<int>("NamespaceIndex"); } }
        public bool SessionRequired { get { return Get<bool>("SessionRequired"); } }
        public bool SigningRequired { get { return Get<bool>("SigningRequired"); } }
        public bool EncryptionRequired { get { return Get<bool>("EncryptionRequired"); } }
        public bool ApplyRestrictionsToBrowse { get { return Get<bool>("ApplyRestrictionsToBrowse"); } }
    }
}

namespace Siemens.Engineering.HW.Features
{
    /// <summary>The OPC UA users of the CPU; passwords are kept as a hash.</summary>
    public class OpcUaUserManagement : EngineeringObject
    {
        public OpcUaUserComposition OpcUaUsers { get { return Composition<OpcUaUserComposition>("OpcUaUsers"); } }
    }

    public class OpcUaUserComposition : EngineeringComposition<OpcUaUser>
    {
        public OpcUaUser Create(string userName, SecureString password)
        {
            if (Find(userName) != null) throw new EngineeringTargetInvocationException("Error when calling method 'Create' of type '" + GetType().FullName + "'. A user named '" + userName + "' already exists.");
            var made = new OpcUaUser();
            made.Name = userName;
            made.SetPassword(password);
            return Owner.Add(GroupName, made);
        }
    }

    public class OpcUaUser : EngineeringObject
    {
        public string UserName { get { return Name; } }

        public void SetPassword(SecureString password)
        {
            if (password == null || password.Length == 0)
                throw new EngineeringTargetInvocationException("Error when calling method 'SetPassword' of type '" + GetType().FullName + "'. The password is empty.");
            StandinSecret.Keep(this, password);
        }
    }
}
