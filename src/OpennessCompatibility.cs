/*
 * Keeps a table of verbs, and verb options, that need a newer Openness API major version than the
 * one built into OpennessBuild. Refusal checks the command-line arguments against the table before
 * attaching and returns a message, or null when the command may run. HelpNote turns the same table
 * into a help suffix, while Has and AvailableFeatures test the space-separated feature list from
 * OpennessBuild. Missing builds the error for an absent API member, and Read fetches properties by
 * name through reflection.
 */
using System;
using System.Collections.Generic;

namespace Tia.Core
{
    // Verbs and options that need a newer Openness API than this worker's are refused before attach,
    // with the named prerequisite.
    public static class OpennessCompatibility
    {
        public const int Major = OpennessBuild.Major;
        public const bool IsV19 = false;
        public const string Layout = OpennessBuild.Layout;
        /// <summary>
        /// Option, when set, limits a row to invocations that carry that exact flag; MinMajor is
        /// the first major version whose API has the member named in Api.
        /// </summary>
        public sealed class Requirement
        {
            public string Verb; public string Option; public string Api; public int MinMajor;
        }
        public static readonly Requirement[] Requirements = new[] {
            new Requirement { Verb = "list-connections", Api = "Connections.List", MinMajor = 21 },
            new Requirement { Verb = "list-safety-tests", Api = "Safety.ListTests", MinMajor = 21 },
            new Requirement { Verb = "plc-compile-settings", Api = "PlcCompile.CompileSettings", MinMajor = 21 },
            new Requirement { Verb = "list-text-categories", Api = "ProjectTexts.ListCategories", MinMajor = 21 },
            new Requirement { Verb = "list-web-pages", Api = "Webserver.ListWebPages", MinMajor = 21 },
            new Requirement { Verb = "list-blocks", Option = "--comments", Api = "OB.Title", MinMajor = 21 },
            new Requirement { Verb = "object-id", Api = "ProjectTexts.ObjectId", MinMajor = 20 },
        };
        public static string Refusal(string[] args) { return Refusal(args, Major); }
        /// <summary>
        /// Only args[0] is compared with Verb, while the option is searched for anywhere in args,
        /// and the first matching row wins. Example at major 20: "list-blocks --comments" matches
        /// the OB.Title row and is refused, plain "list-blocks" is skipped, and "object-id" passes
        /// because 20 &gt;= 20.
        /// </summary>
        internal static string Refusal(string[] args, int major)
        {
            if (args == null || args.Length == 0) return null;
            foreach (Requirement r in Requirements)
            {
                if (r.Verb != args[0] || major >= r.MinMajor) continue;
                if (r.Option != null && Array.IndexOf(args, r.Option) < 0) continue;
                return "'" + r.Verb + (r.Option == null ? "" : " " + r.Option) + "' needs TIA Portal V" + r.MinMajor + " or newer (the V" + major + " Openness API has no " + r.Api + "); this worker is V" + major + ". Run it against a V" + r.MinMajor + " Portal; nothing was attached.";
            }
            return null;
        }
        public static string HelpNote(string verb)
        {
            string notes = null;
            foreach (Requirement r in Requirements)
                if (r.Verb == verb) notes = (notes == null ? "" : notes + "; ")
                    + (r.Option ?? "verb") + ": V" + r.MinMajor + (r.MinMajor >= Major ? " only" : " or newer");
            return notes == null ? null : "[" + notes + "; an older worker refuses it before attach, exit 2]";
        }
        public static string[] AvailableFeatures
        {
            get
            {
                return OpennessBuild.Features.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>
        /// Matches the feature name exactly against the split list, which is rebuilt on every call.
        /// </summary>
        public static bool Has(string feature) { return Array.IndexOf(AvailableFeatures, feature) >= 0; }

        internal static NotSupportedException Missing(string api)
        {
            return new NotSupportedException("The selected TIA Portal V" + Major + " Openness API does not expose " + api + ". This operation requires a newer Openness API; no project changes were applied.");
        }

        /// <summary>
        /// Looks the property up on the runtime type and returns null for a null target or a
        /// missing property instead of throwing.
        /// </summary>
        internal static object Read(object target, string property)
        {
            if (target == null) return null;
            var p = target.GetType().GetProperty(property);
            return p == null ? null : p.GetValue(target, null);
        }
    }
}
