/*
 * Reads the license keys known to the local Automation License Manager and condenses them into a
 * dictionary for output. Run locates the ALM client DLL, Search loads it by reflection and runs
 * one XML search between init and cleanup calls, and Parse turns the returned search_result into
 * rows through Row. Row decodes the numeric fields with Kind, Validity and Problem. Narrowing by a
 * text fragment happens after the search, over the full key list. When the DLL is missing, Run
 * returns an error dictionary instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Tia.Core;

// Automation License Manager:
// - The search asks for all keys; narrowing by name, product or family is done here.
// - validity -1 = unlimited; type lower 16 bits: 1 single, 2 floating, 4
//   enterprise, 8 upgrade; upper 16 bits flags: count-relevant 0x10,
//   power-pack 0x20, unlimited 0x40, countable-objects 0x80, fixed-site 0x8000.
public static class Licenses
{
    const string Dll = "almapicli64x_netstandard2.0.dll";
    const string LoaderType = "Siemens.Automation.Basics.Licensing.AlmAPILoader";

    /// <summary>
    /// Errors from Search and Parse are not caught here: they reach the caller as exceptions,
    /// unlike the missing-DLL case.
    /// </summary>
    public static object Run(string like, bool full)
    {
        var dll = FindDll();
        if (dll is null) return new Dictionary<string, object>
        {
            ["error"] = "ALM API not found: no almapicli64x_netstandard2.0.dll under Portal V*\\Bin or TelemetryConnector\\bin. Automation License Manager is installed with TIA Portal; without it no licensed verb runs either."
        };
        return Parse(Search(dll, "localhost"), like, full);
    }

    static string FindDll()
    {
        string siemens = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Siemens", "Automation");
        // Checked in order and the first existing file wins: "Portal V" + 21 gives the Portal V21
        // Bin folder, then the TelemetryConnector bin under Common Program Files. FindDll returns
        // null when neither exists.
        var candidates = new List<string>
        {
            Path.Combine(siemens, "Portal V" + 21, "Bin", Dll),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                "Siemens", "TelemetryConnector", "bin", Dll),
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    // Reflection, no reference.
    static string Search(string dll, string source)
    {
        var asm = Assembly.LoadFrom(dll);
        // throwOnError makes a missing loader type fail here instead of as a null reference on the
        // next line.
        var loader = asm.GetType(LoaderType, throwOnError: true);
        var api = loader.GetMethod("Instance", BindingFlags.Public | BindingFlags.Static).Invoke(null, null);
        // Call picks the overload by exact parameter types and returns the result's ToString, so
        // return codes are compared as strings such as "ALME_OK".
        string Call(string name, Type[] sig, object[] args) =>
            loader.GetMethod(name, sig).Invoke(api, args).ToString();

        var rc = Call("AlmGlobalInit", Type.EmptyTypes, Array.Empty<object>());
        if (rc != "ALME_OK") throw new InvalidOperationException("ALM AlmGlobalInit: " + rc);
        // AlmSessionInit takes a uint by reference; reflection writes the by-ref value back into
        // this array, so oSess[0] holds the session id after the call.
        var oSess = new object[] { 0u };
        // If AlmSessionInit fails, the exception leaves before the inner try, so only
        // AlmGlobalCleanup runs; once a session exists, both session cleanups run as well.
        try
        {
            rc = Call("AlmSessionInit", new[] { typeof(uint).MakeByRefType() }, oSess);
            if (rc != "ALME_OK") throw new InvalidOperationException("ALM AlmSessionInit: " + rc
                + (rc == "ALME_API_COULDNOT_CONNECT"
                    ? " (is the 'Automation License Manager Service' running?)" : ""));
            // The third slot is the by-ref answer string that AlmExec fills in; the filter does no
            // narrowing, so every key comes back.
            var oAnsw = new object[]
            {
                oSess[0],
                "<search><source NAME=\"" + source + "\" /><filter icase=\"false\" /></search>",
                null,
            };
            try
            {
                rc = Call("AlmExec", new[] { typeof(uint), typeof(string),
                    typeof(string).MakeByRefType() }, oAnsw);
                if (rc != "ALME_OK") throw new InvalidOperationException("ALM AlmExec(search): " + rc);
                // The answer is read before the finally blocks release the session.
                return (string)oAnsw[2];
            }
            finally
            {
                Call("AlmExecCleanup", new[] { typeof(uint) }, new[] { oSess[0] });
                Call("AlmSessionCleanup", new[] { typeof(uint) }, new[] { oSess[0] });
            }
        }
        finally { Call("AlmGlobalCleanup", Type.EmptyTypes, Array.Empty<object>()); }
    }

    // like = null: products, or all keys when full; else narrowed.
    public static Dictionary<string, object> Parse(string xml, string like, bool full)
    {
        var search = XDocument.Parse(xml).Root;
        if (search == null || search.Name.LocalName != "search_result")
            throw new InvalidOperationException("ALM search returned no search_result: "
                + (xml.Length > 300 ? xml.Substring(0, 300) : xml));

        // Descendants finds licensekey elements at any depth. total and problems are always
        // computed over all keys, whatever like is.
        var all = search.Descendants("licensekey").Select(Row).ToList();
        var keys = string.IsNullOrEmpty(like) ? all
            : all.Where(k => Matches(k, like)).ToList();

        var result = new Dictionary<string, object>
        { ["source"] = (string)search.Element("source")?.Attribute("NAME") ?? "localhost" };
        result["total"] = all.Count;
        result["problems"] = all.Where(k => k.ContainsKey("problem"))
            .Select(k => new Dictionary<string, object>
            { ["name"] = k["name"], ["product"] = k["product"], ["problem"] = k["problem"] })
            .ToList();
        // Three result shapes: with like, the matching keys plus a note when none match; with
        // full, every key; otherwise the sorted distinct product names.
        if (!string.IsNullOrEmpty(like))
        {
            result["like"] = like;
            result["keys"] = keys;
            if (keys.Count == 0) result["note"] = "No license key on " + result["source"]
                + " matches '" + like + "' (name, product or family): if the product"
                + " needs a key, its verbs fail here with LicenseNotFoundException.";
        }
        else if (full) result["keys"] = all;
        else result["products"] = all.Select(k => (string)k["product"])
            .Distinct().OrderBy(p => p).ToList();
        return result;
    }

    /// <summary>
    /// Case-insensitive substring match on name, product or family: like "step" matches a product
    /// "STEP 7 Professional".
    /// </summary>
    static bool Matches(Dictionary<string, object> key, string like) =>
        new[] { "name", "product", "family" }.Any(f =>
            ((string)key[f] ?? "").IndexOf(like, StringComparison.OrdinalIgnoreCase) >= 0);

    static Dictionary<string, object> Row(XElement key)
    {
        string Text(string n) => (string)key.Element(n) ?? "";
        // A missing element gives "" and then 0, as does any non-numeric text.
        long Num(string n) => long.TryParse(Text(n), out var v) ? v : 0;
        var row = new Dictionary<string, object>
        {
            ["name"] = Text("name"),
            ["product"] = Text("displayname"),
            ["family"] = Text("productfamily"),
            ["version"] = Text("productversion"),
            ["kind"] = Kind(Num("type")),
            ["validity"] = Validity(Num("validity"), Num("validityact"), Num("timeunit")),
            ["stateLogical"] = Num("statelog"),
            ["statePhysical"] = Num("statephy"),
        };
        // heldBy appears only when userpc is set; an empty user gives "@PC".
        if (Text("userpc").Length > 0) row["heldBy"] = Text("user") + "@" + Text("userpc");
        var problem = Problem(Num("statelog"), Num("statephy"),
            Num("validity"), Num("validityact"), Num("timeunit"));
        if (problem != null) row["problem"] = problem;
        return row;
    }

    public static string Kind(long type)
    {
        // Example: type 0x00100002 gives flags 0x10 and basis 2, so the result is "count-relevant
        // floating". Flag words come first, the basis last; an unknown basis such as 3 becomes
        // "base 3".
        long bits = type & 0xFFFF, flags = type >> 16 & 0xFFFF;
        var words = new List<string>();
        foreach (var (bit, name) in new[] {
            (0x0001L, "demo"), (0x0002L, "trial"), (0x0004L, "rental"),
            (0x0008L, "pay-per-use"), (0x0010L, "count-relevant"),
            (0x0020L, "power-pack"), (0x0040L, "unlimited"),
            (0x0080L, "countable-objects"), (0x8000L, "fixed-site") })
            if ((flags & bit) != 0) words.Add(name);
        var basis = new Dictionary<long, string>
        { [1] = "single", [2] = "floating", [4] = "enterprise", [8] = "upgrade" };
        words.Add(basis.TryGetValue(bits, out var b) ? b : "base " + bits);
        return string.Join(" ", words);
    }

    public static string Validity(long validity, long remaining, long unit)
    {
        // Example: validity 30, remaining 12, unit 1 gives "12 of 30 days left"; unit 5 carries no
        // unit word, and any other unit is shown by number.
        if (validity < 0) return "unlimited";
        if (unit == 1) return remaining + " of " + validity + " days left";
        if (unit == 5) return remaining + " of " + validity + " left";
        return remaining + " of " + validity + " (unit " + unit + ")";
    }

    // null = ok: a problem means a key that cannot be used (expired,
    // not valid on this host), not a counter.
    public static string Problem(long stateLogical, long statePhysical,
                                 long validity, long remaining, long unit)
    {
        // Expiry is checked first and only for day units with a positive validity: validity 30,
        // remaining 0, unit 1 gives "expired (30-day key, 0 days left)". Any other physical state
        // than 2 is reported with both raw states.
        if (validity > 0 && remaining <= 0 && unit == 1)
            return "expired (" + validity + "-day key, 0 days left)";
        if (statePhysical != 2) // 2 = valid on this host, the healthy state
            return "not usable (statelog " + stateLogical + ", statephy " + statePhysical + ")";
        return null;
    }
}
