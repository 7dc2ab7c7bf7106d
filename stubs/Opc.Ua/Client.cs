// Stand-in for the OPC UA .NET client stack (namespaces Opc.Ua, Opc.Ua.Client, Opc.Ua.Configuration),
// whose NuGet package is not served here. It is not the real stack and opens no socket: the "server"
// at a URL is an address space file named by OPCUA_STANDIN, which answers only for the endpoint URL
// it names (use loopback URLs, opc.tcp://127.0.0.1:4840). Browse walks its Node elements, reads take
// the Value attribute, writes go back to the file. The stand-in makes no certificate.
//
//   <AddressSpace EndpointUrl="opc.tcp://127.0.0.1:4840" ServerName="PLC_1" SecurityModes="None"
//                 UserTokens="Anonymous UserName" TrustsClient="true">
//     <User Name="op" Password="pw" />
//     <Node NodeId="ns=3;s=PLC_1" Name="PLC_1" Class="Object">          (top level: under i=85, Objects)
//       <Node NodeId="ns=3;s=&quot;Data&quot;.Speed" Name="Speed" Class="Variable" DataType="Int16" Value="42" />
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Opc.Ua
{
    public enum ApplicationType { Server, Client, ClientAndServer, DiscoveryServer }
    public enum MessageSecurityMode { Invalid, None, Sign, SignAndEncrypt }
    public enum UserTokenType { Anonymous, UserName, Certificate, IssuedToken }
    public enum BrowseDirection { Forward, Inverse, Both }

    [Flags]
    public enum NodeClass { Unspecified = 0, Object = 1, Variable = 2, Method = 4, ObjectType = 8, VariableType = 16, ReferenceType = 32, DataType = 64, View = 128 }

    public class ClientConfiguration { public int DefaultSessionTimeout { get; set; } }
    public class TransportQuotas { public int OperationTimeout { get; set; } }
    public class CertificateStoreIdentifier { public string StoreType { get; set; } public string StorePath { get; set; } }
    public class CertificateTrustList : CertificateStoreIdentifier { }

    public class CertificateIdentifier : CertificateStoreIdentifier
    {
        public string SubjectName { get; set; }
        public X509Certificate2 Certificate { get; set; }
    }

    public class SecurityConfiguration
    {
        public CertificateIdentifier ApplicationCertificate { get; set; }
        public CertificateTrustList TrustedPeerCertificates { get; set; }
        public CertificateTrustList TrustedIssuerCertificates { get; set; }
        public CertificateStoreIdentifier RejectedCertificateStore { get; set; }
        public bool AutoAcceptUntrustedCertificates { get; set; }
        public bool AddAppCertToTrustedStore { get; set; }
    }

    public class CertificateValidationEventArgs : EventArgs { public bool Accept { get; set; } }
    public delegate void CertificateValidationEventHandler(CertificateValidator sender, CertificateValidationEventArgs e);
    /// <summary>
    /// Nothing here raises the CertificateValidation event, so its handlers never run; in the real
    /// stack it is raised when a server certificate is not trusted, and setting Accept lets the
    /// connection go on.
    /// </summary>
    public class CertificateValidator { public event CertificateValidationEventHandler CertificateValidation; }

    public class ApplicationConfiguration
    {
        public string ApplicationName { get; set; }
        public string ApplicationUri { get; set; }
        public ApplicationType ApplicationType { get; set; }
        public ClientConfiguration ClientConfiguration { get; set; }
        public TransportQuotas TransportQuotas { get; set; }
        public SecurityConfiguration SecurityConfiguration { get; set; }
        public CertificateValidator CertificateValidator { get; private set; }

        public Task Validate(ApplicationType type)
        {
            if (string.IsNullOrEmpty(ApplicationName) || SecurityConfiguration == null || SecurityConfiguration.ApplicationCertificate == null)
                throw new ServiceResultException(StatusCodes.BadConfigurationError, "The application configuration needs a name and an application certificate identifier.");
            CertificateValidator = new CertificateValidator();
            return Task.FromResult(0);
        }
    }

    public class EndpointConfiguration
    {
        public int OperationTimeout { get; set; }
        public static EndpointConfiguration Create(ApplicationConfiguration config)
        {
            return new EndpointConfiguration { OperationTimeout = config.TransportQuotas == null ? 0 : config.TransportQuotas.OperationTimeout };
        }
    }

    public class LocalizedText { public string Text { get; set; } }
    public class QualifiedName { public string Name { get; set; } }
    public class ApplicationDescription { public LocalizedText ApplicationName { get; set; } }
    public class UserTokenPolicy { public UserTokenType TokenType { get; set; } }
    public class UserTokenPolicyCollection : List<UserTokenPolicy> { }
    public class StringCollection : List<string> { }

    public class EndpointDescription
    {
        public string EndpointUrl { get; set; }
        public ApplicationDescription Server { get; set; }
        public MessageSecurityMode SecurityMode { get; set; }
        public string SecurityPolicyUri { get; set; }
        public UserTokenPolicyCollection UserIdentityTokens { get; set; }
    }

    public class EndpointDescriptionCollection : List<EndpointDescription> { }

    public class DiscoveryClient : IDisposable
    {
        Uri url;
        public static DiscoveryClient Create(Uri url, EndpointConfiguration configuration) { return new DiscoveryClient { url = url }; }
        /// <summary>
        /// profileUris is ignored and the endpoints come from the address space file; the real
        /// client sends the profile list to the server, which then returns only endpoints of those
        /// transport profiles.
        /// </summary>
        public EndpointDescriptionCollection GetEndpoints(StringCollection profileUris) { return AddressSpace.At(url.OriginalString).Endpoints(); }
        public void Dispose() { }
    }

    public class ConfiguredEndpointCollection : List<ConfiguredEndpoint> { }

    public class ConfiguredEndpoint
    {
        public ConfiguredEndpoint(ConfiguredEndpointCollection collection, EndpointDescription description, EndpointConfiguration configuration)
        {
            Description = description;
            Configuration = configuration;
        }
        public EndpointDescription Description { get; private set; }
        public EndpointConfiguration Configuration { get; private set; }
    }

    public interface IUserIdentity
    {
        UserTokenType TokenType { get; }
        string DisplayName { get; }
    }

    public class UserIdentity : IUserIdentity
    {
        internal readonly string Password;
        public UserIdentity() { TokenType = UserTokenType.Anonymous; DisplayName = "Anonymous"; }
        public UserIdentity(string username, string password) { TokenType = UserTokenType.UserName; DisplayName = username; Password = password; }
        public UserTokenType TokenType { get; private set; }
        public string DisplayName { get; private set; }
    }

    public class RequestHeader { }
    public class ViewDescription { }

    public class NodeId
    {
        public ushort NamespaceIndex { get; private set; }
        public char IdType { get; private set; }
        public string Identifier { get; private set; }

        public NodeId(ushort namespaceIndex, char idType, string identifier)
        {
            NamespaceIndex = namespaceIndex;
            IdType = idType;
            Identifier = identifier;
        }

        // ns=3;s="DB".Member, i=85, ns=2;i=5, g=..., b=...
        public static NodeId Parse(string text)
        {
            string rest = text ?? "";
            ushort ns = 0;
            if (rest.StartsWith("ns=", StringComparison.Ordinal))
            {
                int semi = rest.IndexOf(';');
                if (semi < 0 || !ushort.TryParse(rest.Substring(3, semi - 3), NumberStyles.None, CultureInfo.InvariantCulture, out ns))
                    throw new ServiceResultException(StatusCodes.BadNodeIdInvalid, "'" + text + "' is not a NodeId.");
                rest = rest.Substring(semi + 1);
            }
            uint number;
            // Only the optional ns=…; prefix and the i, s, g and b forms are taken, and g and b
            // identifiers are kept as text without checking them; the real parser also reads the
            // nsu= form and decodes GUID and byte-string identifiers, failing on malformed ones.
            if (rest.Length < 3 || rest[1] != '=' || "isgb".IndexOf(rest[0]) < 0 ||
                (rest[0] == 'i' && !uint.TryParse(rest.Substring(2), NumberStyles.None, CultureInfo.InvariantCulture, out number)))
                throw new ServiceResultException(StatusCodes.BadNodeIdInvalid, "'" + text + "' is not a NodeId.");
            // The identifier stays a string even for i=, so "i=085" and "i=85" give different
            // ToString results and compare unequal here; the real NodeId holds the number, so both
            // name the same node there.
            return new NodeId(ns, rest[0], rest.Substring(2));
        }

        public override string ToString()
        {
            return (NamespaceIndex == 0 ? "" : "ns=" + NamespaceIndex.ToString(CultureInfo.InvariantCulture) + ";") + IdType + "=" + Identifier;
        }

        public override bool Equals(object obj) { return obj is NodeId && obj.ToString() == ToString(); }
        public override int GetHashCode() { return ToString().GetHashCode(); }
    }

    public class ExpandedNodeId
    {
        internal NodeId Inner;
        public ExpandedNodeId(NodeId nodeId) { Inner = nodeId; }
        /// <summary>
        /// The namespace table is ignored and the wrapped NodeId comes back as it is; the real
        /// method uses the table to turn a namespace URI into an index and gives null when the URI
        /// is not in it.
        /// </summary>
        public static NodeId ToNodeId(ExpandedNodeId nodeId, NamespaceTable namespaceTable) { return nodeId == null ? null : nodeId.Inner; }
        public override string ToString() { return Inner.ToString(); }
    }

    public class NamespaceTable
    {
        readonly List<string> uris;
        public NamespaceTable(IEnumerable<string> uris) { this.uris = uris.ToList(); }
        public int Count { get { return uris.Count; } }
        public string GetString(uint index) { return index < uris.Count ? uris[(int)index] : null; }
    }

    public static class ObjectIds { public static readonly NodeId ObjectsFolder = new NodeId(0, 'i', "85"); }
    public static class ReferenceTypeIds { public static readonly NodeId HierarchicalReferences = new NodeId(0, 'i', "33"); }
    public static class Attributes { public const uint Value = 13; }

    public class ReferenceDescription
    {
        public ExpandedNodeId NodeId { get; set; }
        public LocalizedText DisplayName { get; set; }
        public QualifiedName BrowseName { get; set; }
        public NodeClass NodeClass { get; set; }
    }

    public class ReferenceDescriptionCollection : List<ReferenceDescription> { }

    public struct Variant
    {
        public Variant(object value) { Value = value; }
        public object Value { get; private set; }
    }

    public class DataValue
    {
        public DataValue() { }
        public DataValue(Variant value) { Value = value.Value; }
        public object Value { get; set; }
        public StatusCode StatusCode { get; set; }
        public DateTime SourceTimestamp { get; set; }
    }

    public class WriteValue
    {
        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; }
        public DataValue Value { get; set; }
    }

    public class WriteValueCollection : List<WriteValue> { }
    public class StatusCodeCollection : List<StatusCode> { }
    public class DiagnosticInfoCollection : List<object> { }

    public static class StatusCodes
    {
        public const uint Good = 0;
        public const uint BadUnexpectedError = 0x80010000;
        public const uint BadCommunicationError = 0x80050000;
        public const uint BadConfigurationError = 0x80890000;
        public const uint BadNotConnected = 0x808A0000;
        public const uint BadSecurityChecksFailed = 0x80130000;
        public const uint BadIdentityTokenInvalid = 0x80200000;
        public const uint BadIdentityTokenRejected = 0x80210000;
        public const uint BadUserAccessDenied = 0x801F0000;
        public const uint BadNodeIdInvalid = 0x80330000;
        public const uint BadNodeIdUnknown = 0x80340000;
        public const uint BadAttributeIdInvalid = 0x80350000;
        public const uint BadNotWritable = 0x803B0000;
        public const uint BadTypeMismatch = 0x80740000;
        public const uint BadSecurityModeRejected = 0x80540000;

        internal static string Name(uint code)
        {
            foreach (var f in typeof(StatusCodes).GetFields())
                if ((uint)f.GetValue(null) == code) return f.Name;
            return "0x" + code.ToString("X8", CultureInfo.InvariantCulture);
        }
    }

    public struct StatusCode
    {
        public StatusCode(uint code) { Code = code; }
        public uint Code { get; private set; }
        public static implicit operator StatusCode(uint code) { return new StatusCode(code); }
        public static bool IsBad(StatusCode code) { return (code.Code & 0x80000000) != 0; }
        public static bool IsGood(StatusCode code) { return (code.Code & 0xC0000000) == 0; }
        public override string ToString() { return StatusCodes.Name(Code); }
    }

    public class ServiceResultException : Exception
    {
        public ServiceResultException(uint statusCode, string message) : base(StatusCodes.Name(statusCode) + ": " + message) { StatusCode = statusCode; }
        public uint StatusCode { get; private set; }
    }

    /// <summary>The address space file OPCUA_STANDIN names, answering for the one endpoint URL it holds.</summary>
    internal sealed class AddressSpace
    {
        internal readonly string File;
        internal readonly XElement Root;

        AddressSpace(string file, XElement root)
        {
            File = file;
            Root = root;
        }

        internal static AddressSpace At(string url)
        {
            string file = Environment.GetEnvironmentVariable("OPCUA_STANDIN");
            XElement root = !string.IsNullOrEmpty(file) && System.IO.File.Exists(file) ? XDocument.Load(file).Root : null;
            Uri asked, served;
            if (root == null || !Uri.TryCreate(url, UriKind.Absolute, out asked) ||
                !Uri.TryCreate((string)root.Attribute("EndpointUrl") ?? "", UriKind.Absolute, out served) ||
                !string.Equals(asked.Host, served.Host, StringComparison.OrdinalIgnoreCase) || asked.Port != served.Port)
                throw new ServiceResultException(StatusCodes.BadNotConnected, "no OPC UA server answers at " + url +
                    " (the stand-in serves the address space file OPCUA_STANDIN names, at the EndpointUrl it holds).");
            return new AddressSpace(file, root);
        }

        internal string Url { get { return (string)Root.Attribute("EndpointUrl"); } }

        List<string> Words(string attribute, string fallback)
        {
            return ((string)Root.Attribute(attribute) ?? fallback).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        internal EndpointDescriptionCollection Endpoints()
        {
            var endpoints = new EndpointDescriptionCollection();
            foreach (string mode in Words("SecurityModes", "None"))
            {
                var security = (MessageSecurityMode)Enum.Parse(typeof(MessageSecurityMode), mode, true);
                var tokens = new UserTokenPolicyCollection();
                tokens.AddRange(Words("UserTokens", "Anonymous").Select(t => new UserTokenPolicy { TokenType = (UserTokenType)Enum.Parse(typeof(UserTokenType), t, true) }));
                endpoints.Add(new EndpointDescription
                {
                    EndpointUrl = Url,
                    Server = new ApplicationDescription { ApplicationName = new LocalizedText { Text = (string)Root.Attribute("ServerName") } },
                    SecurityMode = security,
                    SecurityPolicyUri = "http://opcfoundation.org/UA/SecurityPolicy#" + (security == MessageSecurityMode.None ? "None" : "Basic256Sha256"),
                    UserIdentityTokens = tokens
                });
            }
            return endpoints;
        }

        internal void Admit(IUserIdentity identity)
        {
            if ((string)Root.Attribute("TrustsClient") == "false")
                throw new ServiceResultException(StatusCodes.BadSecurityChecksFailed, "the server rejected the client certificate.");
            if (!Words("UserTokens", "Anonymous").Any(t => string.Equals(t, identity.TokenType.ToString(), StringComparison.OrdinalIgnoreCase)))
                throw new ServiceResultException(StatusCodes.BadIdentityTokenInvalid, "the server does not accept " + identity.TokenType + " logins.");
            var user = identity as UserIdentity;
            if (identity.TokenType == UserTokenType.UserName &&
                !Root.Elements("User").Any(u => (string)u.Attribute("Name") == identity.DisplayName && (string)u.Attribute("Password") == user.Password))
                throw new ServiceResultException(StatusCodes.BadUserAccessDenied, "user '" + identity.DisplayName + "' or its password is not known to the server.");
        }

        internal NamespaceTable Namespaces
        {
            get
            {
                var uris = new List<string> { "http://opcfoundation.org/UA/" };
                uris.AddRange(Root.Elements("Namespace").Select(n => (string)n.Attribute("Uri")));
                return new NamespaceTable(uris);
            }
        }

        // The root element is the Objects folder; its Node elements are the folder's children.
        internal XElement Find(NodeId id)
        {
            if (id.Equals(ObjectIds.ObjectsFolder)) return Root;
            string wanted = id.ToString();
            var node = Root.Descendants("Node").FirstOrDefault(n => NodeId.Parse((string)n.Attribute("NodeId")).ToString() == wanted);
            if (node == null) throw new ServiceResultException(StatusCodes.BadNodeIdUnknown, "node '" + wanted + "' does not exist on this server.");
            return node;
        }

        internal static NodeClass ClassOf(XElement node)
        {
            return node.Name.LocalName == "Node" ? (NodeClass)Enum.Parse(typeof(NodeClass), (string)node.Attribute("Class") ?? "Object", true) : NodeClass.Object;
        }

        static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "Boolean", typeof(bool) }, { "SByte", typeof(sbyte) }, { "Byte", typeof(byte) }, { "Int16", typeof(short) },
            { "UInt16", typeof(ushort) }, { "Int32", typeof(int) }, { "UInt32", typeof(uint) }, { "Int64", typeof(long) },
            { "UInt64", typeof(ulong) }, { "Float", typeof(float) }, { "Double", typeof(double) }, { "String", typeof(string) },
            { "DateTime", typeof(DateTime) }
        };

        internal static Type TypeOf(XElement node)
        {
            Type t;
            return Types.TryGetValue((string)node.Attribute("DataType") ?? "String", out t) ? t : typeof(string);
        }

        internal static object ValueOf(XElement node)
        {
            string text = (string)node.Attribute("Value");
            Type t = TypeOf(node);
            if (text == null) return null;
            if (t == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (t == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }

        internal void Save() { new XDocument(Root).Save(File); }
    }
}

namespace Opc.Ua.Client
{
    public static class CoreClientUtils
    {
        public static EndpointDescription SelectEndpoint(string discoveryUrl, bool useSecurity, int operationTimeout)
        {
            var endpoints = AddressSpace.At(discoveryUrl).Endpoints();
            var chosen = useSecurity
                ? endpoints.OrderByDescending(e => e.SecurityMode).FirstOrDefault()
                : endpoints.FirstOrDefault(e => e.SecurityMode == MessageSecurityMode.None);
            if (chosen == null)
                throw new ServiceResultException(StatusCodes.BadSecurityModeRejected, "the server at " + discoveryUrl + " offers no endpoint without security.");
            return chosen;
        }
    }

    public class Session : IDisposable
    {
        readonly AddressSpace space;

        Session(AddressSpace space) { this.space = space; }

        public static Task<Session> Create(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint, bool updateBeforeConnect,
            string sessionName, uint sessionTimeout, IUserIdentity identity, IList<string> preferredLocales, CancellationToken ct)
        {
            // sessionName, sessionTimeout, preferredLocales, updateBeforeConnect and the
            // cancellation token are ignored, and no session is opened: the identity is checked
            // against the file at once, where the real call opens a secure channel and activates a
            // session on the server.
            var space = AddressSpace.At(endpoint.Description.EndpointUrl);
            space.Admit(identity ?? new UserIdentity());
            return Task.FromResult(new Session(space));
        }

        public NamespaceTable NamespaceUris { get { return space.Namespaces; } }

        public void Browse(RequestHeader requestHeader, ViewDescription view, NodeId nodeToBrowse, uint maxResultsToReturn,
            BrowseDirection browseDirection, NodeId referenceTypeId, bool includeSubtypes, uint nodeClassMask,
            out byte[] continuationPoint, out ReferenceDescriptionCollection references)
        {
            references = new ReferenceDescriptionCollection();
            // view, browseDirection, referenceTypeId and includeSubtypes are ignored, so the
            // result is always the node's direct child Node elements, as if hierarchical
            // references were browsed forward.
            foreach (XElement child in space.Find(nodeToBrowse).Elements("Node"))
            {
                NodeClass cls = AddressSpace.ClassOf(child);
                if (nodeClassMask != 0 && ((uint)cls & nodeClassMask) == 0) continue;
                // References past maxResultsToReturn are dropped and continuationPoint stays null,
                // whereas a real server returns a continuation point so that the rest can be
                // fetched with BrowseNext.
                if (maxResultsToReturn != 0 && references.Count >= maxResultsToReturn) break;
                string name = (string)child.Attribute("Name");
                references.Add(new ReferenceDescription
                {
                    NodeId = new ExpandedNodeId(NodeId.Parse((string)child.Attribute("NodeId"))),
                    DisplayName = new LocalizedText { Text = name },
                    BrowseName = new QualifiedName { Name = name },
                    NodeClass = cls
                });
            }
            continuationPoint = null;
        }

        public DataValue ReadValue(NodeId nodeId)
        {
            XElement node = space.Find(nodeId);
            if (AddressSpace.ClassOf(node) != NodeClass.Variable)
                throw new ServiceResultException(StatusCodes.BadAttributeIdInvalid, "node '" + nodeId + "' is not a variable and has no value.");
            string stamp = (string)node.Attribute("Timestamp");
            return new DataValue
            {
                Value = AddressSpace.ValueOf(node),
                StatusCode = StatusCodes.Good,
                SourceTimestamp = stamp == null ? DateTime.MinValue : DateTime.Parse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
            };
        }

        // Each value must carry the node's own type to a writable variable; accepted ones are saved.
        public void Write(RequestHeader requestHeader, WriteValueCollection nodesToWrite,
            out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            results = new StatusCodeCollection();
            diagnosticInfos = new DiagnosticInfoCollection();
            foreach (WriteValue write in nodesToWrite)
            {
                XElement node;
                try { node = space.Find(write.NodeId); }
                catch (ServiceResultException e) { results.Add(e.StatusCode); continue; }
                object value = write.Value == null ? null : write.Value.Value;
                if (write.AttributeId != Attributes.Value || AddressSpace.ClassOf(node) != NodeClass.Variable) results.Add(StatusCodes.BadAttributeIdInvalid);
                else if ((string)node.Attribute("Writable") == "false") results.Add(StatusCodes.BadNotWritable);
                else if (value == null || value.GetType() != AddressSpace.TypeOf(node)) results.Add(StatusCodes.BadTypeMismatch);
                else
                {
                    node.SetAttributeValue("Value", value is DateTime ? ((DateTime)value).ToString("o", CultureInfo.InvariantCulture)
                        : value is bool ? ((bool)value ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture));
                    node.SetAttributeValue("Timestamp", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                    results.Add(StatusCodes.Good);
                }
            }
            space.Save();
        }

        /// <summary>
        /// Does nothing here; disposing a real session closes it and its channel on the server.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Opc.Ua.Configuration
{
    public class ApplicationInstance
    {
        readonly ApplicationConfiguration configuration;
        public ApplicationInstance(ApplicationConfiguration configuration) { this.configuration = configuration; }

        // The stand-in makes no certificate: the stand-in server asks for none.
        public Task<bool> CheckApplicationInstanceCertificate(bool silent, ushort minimumKeySize)
        {
            return Task.FromResult(true);
        }
    }
}
