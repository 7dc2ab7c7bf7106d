using System;
using System.Collections.Generic;

namespace Tia.Core
{
    // Verbs and options that need a newer Openness API than this worker's are refused before attach,
    // with the named prerequisite.
    public static class OpennessCompatibility
    {
        public const int Major = 21;
        public const bool IsV19 = false;
        public const string Layout = "split";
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
                return "CONNECTIONS DRIVE_MODULES DRIVE_SAFETY SAFETY_VALIDATION SAFETY_BASE_ID SAFETY_SIGNATURES OPCUA_ACCESS INTERPRETER_MAPPING PROJECT_TEXTS OBJECT_ID VCI_MAPPING GSD_EXPORT MRP_INSTANCES PROCESS_IMAGE CHANNEL_TAGS SERVER_GROUPS RESOURCE_ASSIGNMENT ACCOUNT_LOCKING COMPILE_SETTINGS DB_SNAPSHOT MARK_OBJECTS LIBRARY_EXPORT_DOCUMENTS LIBRARY_IMPORT_DOCUMENTS PLC_DOCUMENTS LIBRARY_EDIT LIBRARY_RELEASE LIBRARY_DISCARD SYSTEM_WEB_PAGES EXPRESSION_DYNAMIZATION TAG_PARAMETER_DYNAMIZATION WRITE_PROTECTION PROJECT_SYSLOG PLANT_VIEWS DRIVE_FUNCTION_IN_USE TECH_EXTENSION_IDENTIFIER SDR_CONNECTIONS SUPERIMPOSING_AXES CARD_PASSWORD PORTAL_SETTINGS SYSDIAG_SETTINGS LOADABLE CUSTOM_IDENTITY SAFETY_TEST_REPORT IDENT_TO CERTIFICATE_TEMPLATE DRIVE_SECURITY TELECONTROL TLS_CERTIFICATES BLOCK_DOCUMENTATION".Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        public static bool Has(string feature) { return Array.IndexOf(AvailableFeatures, feature) >= 0; }

        internal static NotSupportedException Missing(string api)
        {
            return new NotSupportedException("The selected TIA Portal V" + Major + " Openness API does not expose " + api + ". This operation requires a newer Openness API; no project changes were applied.");
        }

        internal static object Read(object target, string property)
        {
            if (target == null) return null;
            var p = target.GetType().GetProperty(property);
            return p == null ? null : p.GetValue(target, null);
        }
    }
}
