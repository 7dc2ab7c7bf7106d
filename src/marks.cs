/*
 * Lists, inspects and changes the markings of objects through the MarkingService of a multiuser
 * local session. Every public method first gets the service from Service, which throws when the
 * open project is single-user or the session has no such service. State and Mark also resolve a
 * symbol name to an engineering object through Inventory.ResolveSymbol. Results are dictionaries
 * with mark states as strings.
 */
using System;
using System.Collections.Generic;
using Siemens.Engineering;
using Siemens.Engineering.Multiuser;
using Siemens.Engineering.SW;

namespace Tia.Core;

// Marking is about objects in a multiuser local session: the service is
// reached through it and the single-user case refuses up front.
public static class Marks
{
    public static object List(TiaSession session, bool conflictedOnly)
    {
        var service = Service(session);
        var all = service.GetMarkings();
        // count follows the chosen set, while conflicted is the conflicted total in both scopes.
        var set = conflictedOnly ? all.ConflictedMarkings : all.AllMarkings;
        var rows = new List<object>();
        foreach (var marking in set) rows.Add(Row(marking));
        return new Dictionary<string, object>
        {
            ["scope"] = conflictedOnly ? "conflicted" : "all",
            ["count"] = rows.Count,
            ["conflicted"] = all.ConflictedMarkings.Count,
            ["markings"] = rows,
        };
    }

    public static object State(TiaSession session, PlcSoftware plc, string name)
    {
        var service = Service(session);
        var obj = Resolve(plc, name, out var kind);
        // If no state info comes back, markable and markState are null through the ?. operators.
        var info = service.GetMarkStateInfo(obj);
        return new Dictionary<string, object>
        {
            ["name"] = name,
            ["kind"] = kind,
            ["markable"] = info?.IsMarkable,
            ["markState"] = info?.MarkState.ToString(),
        };
    }

    // Single object only. apply = false: what would happen.
    public static object Mark(TiaSession session, PlcSoftware plc, string name,
                              bool unmark, bool apply)
    {
        var service = Service(session);
        var obj = Resolve(plc, name, out var kind);
        // Captured before any change, so a dry run with apply false reports the current state and
        // applied false.
        var before = service.GetMarkStateInfo(obj);
        var result = new Dictionary<string, object>
        {
            ["name"] = name,
            ["kind"] = kind,
            ["action"] = unmark ? "unmark" : "mark",
            ["markable"] = before?.IsMarkable,
            ["markStateBefore"] = before?.MarkState.ToString(),
            ["applied"] = false,
        };
        if (!apply) return result;

        // The service takes a collection, so the single object is wrapped in a one-element array.
        var objects = new[] { obj };
        if (unmark) service.UnmarkObjects(objects);
        else service.MarkObjects(objects);
        result["applied"] = true;
        // Read again after the change so the result reports the resulting state next to
        // markStateBefore.
        var after = service.GetMarkStateInfo(obj);
        result["markState"] = after?.MarkState.ToString();
        return result;
    }

    static MarkingService Service(TiaSession session)
    {
        var local = session.Session();
        if (local == null)
            throw new InvalidOperationException("Marking only exists inside a multiuser local session;"
                + " the project open here is single-user. Open a session with open-session first.");
        var service = local.MarkingService;
        if (service == null) throw new InvalidOperationException(
            "This local session does not expose MarkingService.");
        return service;
    }

    static IEngineeringObject Resolve(PlcSoftware plc, string name, out string kind)
    {
        // A symbol that is not found, or that resolves to something other than an
        // IEngineeringObject, falls through to the exception.
        if (Inventory.ResolveSymbol(plc, name, out kind) is IEngineeringObject obj) return obj;
        throw new InvalidOperationException(
            "Symbol '" + name + "' not found (block, tag, table or type).");
    }

    static Dictionary<string, object> Row(Marking marking)
    {
        var obj = marking.MarkedObject;
        return new Dictionary<string, object>
        {
            ["object"] = NameOf(obj),
            ["type"] = obj?.GetType().Name,
            ["markState"] = marking.MarkState.ToString(),
        };
    }

    static string NameOf(IEngineeringObject marked)
    {
        if (marked == null) return null;
        // Any failure reading Name yields null, so one unreadable marked object does not break the
        // whole listing.
        try { return Convert.ToString(marked.GetAttribute("Name")); }
        catch (Exception) { return null; }
    }
}
