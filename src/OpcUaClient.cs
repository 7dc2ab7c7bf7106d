/*
 * Drives an OPC UA session against a CPU's server for four verbs. Run checks the URL and node
 * arguments, guards an applied write against hosts that are neither loopback nor registered
 * simulations, builds a client configuration with directory certificate stores, then either lists
 * endpoints (ua-info) or opens a session and browses, reads or writes. Every step records its
 * facts into one shared result dictionary, which Run returns. A write always reads each node
 * first: the current value proves the node exists and fixes the type the text value is coerced to.
 * With Apply the batch is then written in one call and read back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Configuration;

namespace Tia.Core
{
    // Reading and writing a live CPU through its OPC UA server: endpoint listing, browsing,
    // reading and (guarded) writing of node values.
    public static class OpcUaClient
    {
        /// <summary>
        /// Parsed command-line settings. Nodes holds plain NodeIds for ua-read and ID=VALUE pairs
        /// for ua-write, Node is only the browse start, and Max caps the browse listing at 50
        /// unless set otherwise.
        /// </summary>
        public sealed class Options
        {
            public string Url;
            public string Node;
            public string User;
            public string Password;
            public string PasswordEnv;
            /// <summary>
            /// With Apply false, ua-write only reports a plan; AllowPhysical makes GuardTarget
            /// accept any host.
            /// </summary>
            public bool Apply;
            public bool AllowPhysical;
            public List<string> Nodes = new List<string>();
            public int Max = 50;
        }

        public static object Run(string verb, Options o)
        {
            // Every helper below writes its keys into this one dictionary, so the returned object
            // holds inputs, connection facts and per-node items together.
            Dictionary<string, object> result = new Dictionary<string, object> { { "verb", verb }, { "url", o.Url }, { "apply", o.Apply } };
            if (string.IsNullOrEmpty(o.Url))
                throw new ArgumentException(verb + " needs --url opc.tcp://HOST:4840 (the CPU's OPC UA server; it is off by default — list-attrs --item \"OPC UA_1\" shows OpcUaServer).");
            Uri uri;
            // Only absolute opc.tcp URLs pass, so an http or relative URL is refused before any
            // certificate or network work.
            if (!Uri.TryCreate(o.Url, UriKind.Absolute, out uri) || uri.Scheme != "opc.tcp")
                throw new ArgumentException("--url '" + o.Url + "' is not an opc.tcp URL (e.g. opc.tcp://192.168.0.184:4840).");
            if (verb == "ua-read" && o.Nodes.Count == 0)
                throw new ArgumentException("ua-read needs --node ID (repeatable; ua-browse lists the ids).");
            if (verb == "ua-write" && o.Nodes.Count == 0)
                throw new ArgumentException("ua-write needs --node ID=VALUE (repeatable).");
            // The target guard runs only for an applied write and before Configure, so a refused
            // host never causes certificate work or a connection; dry-run writes and reads are not
            // guarded.
            if (verb == "ua-write" && o.Apply)
                GuardTarget(uri, o.AllowPhysical, result);

            // Configure loads or creates the client certificate, whose thumbprint and store path
            // the catch below reports.
            ApplicationConfiguration config = Configure();
            try
            {
                // ua-info needs no session: it lists endpoints through discovery and, only when a
                // user is given, opens and at once disposes a session to prove the login.
                if (verb == "ua-info")
                {
                    Endpoints(config, o, result);
                    if (!string.IsNullOrEmpty(o.User))
                        using (Connect(config, o, result)) result["login"] = "ok";
                    return result;
                }
                // The session is disposed when the verb finishes, including when a verb helper
                // throws.
                using (Session session = Connect(config, o, result))
                {
                    switch (verb)
                    {
                        case "ua-browse":
                            BrowseNode(session, o, result);
                            break;
                        case "ua-read":
                            // Ids are all parsed up front, so one malformed id fails the whole
                            // read with an ArgumentException, while a node that merely cannot be
                            // read only gets an error entry.
                            result["items"] = ReadNodes(session, o.Nodes.Select(NodeOf).ToList());
                            break;
                        case "ua-write":
                            WriteNodes(session, o, result);
                            break;
                        default:
                            throw new ArgumentException("unknown OPC UA verb '" + verb + "'.");
                    }
                }
            }
            catch (ServiceResultException e) when (e.StatusCode == StatusCodes.BadSecurityChecksFailed)
            {
                // A security-check failure becomes a hint naming this client's certificate
                // thumbprint and its local certs folder; other service errors propagate unchanged.
                CertificateIdentifier own = config.SecurityConfiguration.ApplicationCertificate;
                string thumb = own.Certificate != null ? own.Certificate.Thumbprint : null;
                throw new InvalidOperationException(UntrustedHint(thumb, Path.Combine(own.StorePath, "certs")));
            }
            return result;
        }

        /// <summary>
        /// A null thumbprint, as when no certificate was loaded, prints as a question mark.
        /// </summary>
        internal static string UntrustedHint(string thumbprint, string localCerts)
        {
            return "BadSecurityChecksFailed: the server does not trust this client's certificate (CN=tia-cli, thumbprint " +
                (thumbprint ?? "?") + "; local copy in " + localCerts + "). On the server, move that file from " +
                "certstore\\untrusted\\certs to certstore\\trusted\\certs (WinCC Unified RT moves it back to untrusted " +
                "after every restart) and retry. The user and password are not the problem.";
        }

        private static void GuardTarget(Uri uri, bool allowPhysical, Dictionary<string, object> result)
        {
            if (allowPhysical) { result["allowPhysical"] = true; return; }
            if (IsLoopback(uri)) { result["targetProof"] = "loopback"; return; }
            List<string> registered = Sim.SimulatedAddresses();
            if (registered.Contains(uri.Host)) { result["targetProof"] = "plcsim-instance"; return; }
            throw new ArgumentException("ua-write --apply is refused for '" + uri.Host + "': it is not loopback and no registered S7-PLCSIM Advanced instance answers on that address" +
                (registered.Count == 0 ? " (none is registered)" : " (registered: " + string.Join(", ", registered) + ")") + ", so it has to be treated as a real CPU. --allow-physical releases it.");
        }

        internal static bool IsLoopback(Uri uri)
        {
            IPAddress ip;
            // The second test parses the host as an IP and asks IPAddress.IsLoopback, so any
            // address that method treats as loopback also passes.
            return uri.IsLoopback || (IPAddress.TryParse(uri.Host, out ip) && IPAddress.IsLoopback(ip));
        }

        private static void Endpoints(ApplicationConfiguration config, Options o, Dictionary<string, object> result)
        {
            EndpointConfiguration endpointConfiguration = EndpointConfiguration.Create(config);
            using (DiscoveryClient client = DiscoveryClient.Create(new Uri(o.Url), endpointConfiguration))
            {
                // Discovery needs no session or user identity; passing null asks for endpoints of
                // all transport profiles.
                var endpoints = client.GetEndpoints(null).ToList();
                result["count"] = endpoints.Count;
                // The policy URI is cut to the text after its last '#', e.g. one ending in
                // #Basic256Sha256 prints Basic256Sha256; token types are de-duplicated because an
                // endpoint can list the same type under several policies.
                result["endpoints"] = endpoints.Select(e => new Dictionary<string, object>
                {
                    { "endpointUrl", e.EndpointUrl },
                    { "server", e.Server != null && e.Server.ApplicationName != null ? e.Server.ApplicationName.Text : null },
                    { "securityMode", e.SecurityMode.ToString() },
                    { "securityPolicy", e.SecurityPolicyUri != null ? e.SecurityPolicyUri.Split('#').Last() : null },
                    { "userTokens", e.UserIdentityTokens.Select(t => t.TokenType.ToString()).Distinct().ToList() }
                }).ToList();
            }
        }

        // Objects folder by default; --node points anywhere. One level, objects and variables only.
        private static void BrowseNode(Session session, Options o, Dictionary<string, object> result)
        {
            // A null Node starts at the standard Objects folder; any other text goes through
            // NodeOf and can throw its ArgumentException.
            NodeId start = o.Node == null ? ObjectIds.ObjectsFolder : NodeOf(o.Node);
            result["node"] = start.ToString();
            ReferenceDescriptionCollection references;
            byte[] next;
            // Browses forward along hierarchical references and their subtypes, with 0 meaning no
            // per-node limit and a class mask keeping objects and variables; the continuation
            // point in next is not used, so only the references in this one reply are listed.
            session.Browse(null, null, start, 0, BrowseDirection.Forward, ReferenceTypeIds.HierarchicalReferences, true,
                (uint)(NodeClass.Object | NodeClass.Variable), out next, out references);
            // Expanded ids are resolved against the session's namespace table so the printed id
            // carries ns= and can be pasted into --node; a missing display name falls back to the
            // browse name.
            var items = references.Take(o.Max).Select(r => new Dictionary<string, object>
            {
                { "nodeId", ExpandedNodeId.ToNodeId(r.NodeId, session.NamespaceUris).ToString() },
                { "name", r.DisplayName != null ? r.DisplayName.Text : r.BrowseName.Name },
                { "class", r.NodeClass.ToString() }
            }).ToList();
            result["count"] = items.Count;
            // truncated reflects only the cut made by Max: 120 references with Max 50 give count
            // 50 and truncated true.
            result["truncated"] = references.Count > items.Count;
            result["items"] = items;
        }

        /// <summary>
        /// Reads one node at a time; an exception becomes an error entry for that node and the loop
        /// continues. The list therefore always has one entry per input in input order, which
        /// WriteNodes relies on when it pairs read-back entries by index.
        /// </summary>
        private static List<Dictionary<string, object>> ReadNodes(Session session, List<NodeId> nodes)
        {
            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
            foreach (NodeId node in nodes)
            {
                Dictionary<string, object> item = new Dictionary<string, object> { { "nodeId", node.ToString() } };
                try
                {
                    DataValue value = session.ReadValue(node);
                    item["value"] = Plain(value.Value);
                    item["type"] = value.Value == null ? null : value.Value.GetType().Name;
                    item["status"] = value.StatusCode.ToString();
                    // The round-trip format with the invariant culture gives an ISO 8601 stamp
                    // independent of the machine locale.
                    item["timestamp"] = value.SourceTimestamp.ToString("o", CultureInfo.InvariantCulture);
                }
                catch (Exception e)
                {
                    item["error"] = e.Message;
                }
                items.Add(item);
            }
            return items;
        }

        private static void WriteNodes(Session session, Options o, Dictionary<string, object> result)
        {
            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
            WriteValueCollection toWrite = new WriteValueCollection();
            foreach (string pair in o.Nodes)
            {
                // The last '=' splits id from value, so the '=' signs inside the id survive:
                // ns=3;s=X=7 gives id ns=3;s=X and value 7. at <= 0 rejects both a missing '=' and
                // an empty id such as '=5'.
                int at = pair.LastIndexOf('=');
                if (at <= 0) throw new ArgumentException("--node '" + pair + "' is not ID=VALUE (ua-write writes, ua-read reads).");
                NodeId node = NodeOf(pair.Substring(0, at));
                string text = pair.Substring(at + 1);
                // Read first for the plan and as the existence check.
                DataValue current = session.ReadValue(node);
                // The read above throws for a node that cannot be read, which ends the whole call
                // before Session.Write, so then nothing in the batch is sent.
                Dictionary<string, object> item = new Dictionary<string, object>
                {
                    { "nodeId", node.ToString() }, { "from", Plain(current.Value) }, { "to", text },
                    { "type", current.Value == null ? null : current.Value.GetType().Name }
                };
                items.Add(item);
                // In dry-run toWrite stays empty; with Apply it gets exactly one entry per item,
                // keeping both lists index-aligned.
                if (!o.Apply) continue;
                toWrite.Add(new WriteValue { NodeId = node, AttributeId = Attributes.Value,
                    Value = new DataValue(new Variant(Coerce(text, current.Value))) });
            }
            result["items"] = items;
            if (!o.Apply) result["note"] = "dry-run: nothing written. --apply writes and reads the values back.";
            else
            {
                StatusCodeCollection results;
                DiagnosticInfoCollection diagnostics;
                // One Write call sends the whole batch, and OPC UA returns one status per
                // WriteValue in request order, which is why results[i] belongs to items[i].
                session.Write(null, toWrite, out results, out diagnostics);
                int failed = 0;
                for (int i = 0; i < items.Count; i++)
                {
                    StatusCode status = results[i];
                    items[i]["status"] = status.ToString();
                    // A bad status marks and counts only that item; the others keep their own
                    // status, so a batch can partly succeed.
                    if (StatusCode.IsBad(status)) { items[i]["error"] = "write rejected: " + status; failed++; }
                }
                // Read-back goes through ReadNodes, so a node that cannot be read back gets null
                // in readBack instead of failing the call.
                List<Dictionary<string, object>> readback = ReadNodes(session, toWrite.Select(v => v.NodeId).ToList());
                for (int i = 0; i < items.Count; i++) items[i]["readBack"] = readback[i].ContainsKey("value") ? readback[i]["value"] : null;
                result["failed"] = failed;
                // Example: three pairs with one rejected give failed = 1 and the error "1 of 3
                // writes were rejected by the server."
                if (failed > 0) result["error"] = failed + " of " + items.Count + " writes were rejected by the server.";
            }
        }

        // `to` arrives as text whatever it was; the server rejects a value whose type is not the
        // node's own, so the value the node currently holds decides the type.
        internal static object Coerce(string text, object current)
        {
            // A null current value gives no type to go by, so the raw text is sent as a string.
            if (current == null) return text;
            Type t = current.GetType();
            // Bool gets its own parse so the error names the accepted words; bool.TryParse ignores
            // case and surrounding whitespace, so " TRUE " is accepted.
            if (t == typeof(bool)) { bool v; if (!bool.TryParse(text, out v)) throw new ArgumentException("'" + text + "' is not a Bool (true/false) — the node currently holds a Bool."); return v; }
            if (t == typeof(string)) return text;
            // Other types convert with the invariant culture, so "3.5" becomes 3.5 for a Double
            // node whatever the machine locale; a FormatException is reworded to name the node's
            // type.
            try { return Convert.ChangeType(text, t, CultureInfo.InvariantCulture); }
            catch (FormatException) { throw new ArgumentException("'" + text + "' is not a " + t.Name + " — that is the node's current type."); }
        }

        internal static NodeId NodeOf(string text)
        {
            // Any parse exception becomes an ArgumentException carrying the accepted forms, so
            // callers see one error type for bad ids.
            try { return NodeId.Parse(text); }
            catch (Exception) { throw new ArgumentException("--node '" + text + "' is not a NodeId (ns=3;s=\"DB\".Member, or i=2253; ua-browse prints them ready to paste)."); }
        }

        // Arrays are cut to their first 50 elements; a byte string reads as base64.
        private static object Plain(object value)
        {
            if (value == null) return null;
            // Elements are converted recursively with the same rules; byte[] is kept out of this
            // branch so it reaches the base64 branch instead of becoming a list of numbers.
            if (value is Array && !(value is byte[])) return ((Array)value).Cast<object>().Take(50).Select(Plain).ToList();
            if (value is bool || value is string || value.GetType().IsPrimitive || value is decimal) return value;
            if (value is byte[]) return Convert.ToBase64String((byte[])value);
            // Anything else, such as a DateTime, becomes its invariant-culture string.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static Session Connect(ApplicationConfiguration config, Options o, Dictionary<string, object> result)
        {
            // Credentials travel only on a secured channel where the server offers one.
            EndpointDescription endpoint = Opc.Ua.Client.CoreClientUtils.SelectEndpoint(o.Url, !string.IsNullOrEmpty(o.User), 15000);
            ConfiguredEndpoint configured = new ConfiguredEndpoint(null, endpoint, EndpointConfiguration.Create(config));
            IUserIdentity identity;
            // Without a user the session logs in anonymously and no password is looked up.
            if (string.IsNullOrEmpty(o.User)) identity = new UserIdentity();
            else
            {
                string source;
                // A null secret ends the call before any connection; source is recorded as
                // ResolveSecret reports it, and the secret itself goes only into the identity.
                string secret = Online.AnswerLog.ResolveSecret(o.Password, o.PasswordEnv, out source);
                if (secret == null) throw new ArgumentException("--user needs a password: use --password-env VAR.");
                result["passwordSource"] = source;
                identity = new UserIdentity(o.User, secret);
            }
            result["endpoint"] = endpoint.EndpointUrl;
            result["securityMode"] = endpoint.SecurityMode.ToString();
            result["user"] = string.IsNullOrEmpty(o.User) ? "anonymous" : o.User;
            try
            {
                // Blocks on the async Session.Create with a 60 s session timeout and no preferred
                // locales; false means the endpoint description is not refreshed from the server
                // before connecting.
                return Session.Create(config, configured, false, "tia-cli", 60000, identity, null, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (AggregateException e)
            {
                throw e.InnerException ?? e;
            }
        }

        private static ApplicationConfiguration Configure()
        {
            // All certificate stores live under the user's local application data in tia-cli/ua,
            // as the own, trusted, issuer and rejected directories.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "tia-cli", "ua");
            string trusted = Path.Combine(root, "trusted");

            // The handler below copies AutoAcceptUntrustedCertificates = false into every
            // validation decision, so no server certificate outside the trusted store is accepted.
            ApplicationConfiguration config = new ApplicationConfiguration
            {
                ApplicationName = "tia-cli",
                ApplicationUri = "urn:localhost:tia-cli",
                ApplicationType = ApplicationType.Client,
                ClientConfiguration = new ClientConfiguration { DefaultSessionTimeout = 60000 },
                TransportQuotas = new TransportQuotas { OperationTimeout = 15000 },
                SecurityConfiguration = new SecurityConfiguration
                {
                    ApplicationCertificate = new CertificateIdentifier { StoreType = @"Directory", StorePath = Path.Combine(root, "own"), SubjectName = "CN=tia-cli" },
                    TrustedPeerCertificates = new CertificateTrustList { StoreType = @"Directory", StorePath = trusted },
                    TrustedIssuerCertificates = new CertificateTrustList { StoreType = @"Directory", StorePath = Path.Combine(root, "issuer") },
                    RejectedCertificateStore = new CertificateStoreIdentifier { StoreType = @"Directory", StorePath = Path.Combine(root, "rejected") },
                    AutoAcceptUntrustedCertificates = false,
                    AddAppCertToTrustedStore = true
                }
            };
            config.Validate(ApplicationType.Client).GetAwaiter().GetResult();
            // A server certificate is trusted only from the trusted folder; an untrusted one is refused and
            // lands in the rejected folder, from where it can be moved to trusted.
            config.CertificateValidator.CertificateValidation += (sender, e) => { e.Accept = config.SecurityConfiguration.AutoAcceptUntrustedCertificates; };
            // Checks the application certificate with a minimum key size of 2048 bits, creating
            // one in the own store when none exists; its thumbprint is what UntrustedHint reports.
            new ApplicationInstance(config).CheckApplicationInstanceCertificate(false, 2048).GetAwaiter().GetResult();
            return config;
        }

    }
}
