using System.Linq;

namespace Tia.Core
{
    // The shared steps of the write verbs: finding project objects, exporting, backing up.
    public static class Ops
    {
        /// <summary>Set by the global <c>--no-backup</c>: the writes skip their recovery copy.</summary>
        public static bool NoBackup;

        /// <summary>
        /// The form two names are compared in when suggesting after a miss: case folded, blanks and
        /// underscores dropped, so "motor_speed" finds "MotorSpeed". Dashes stay: they split verb words.
        /// </summary>
        public static string Squash(string name)
        {
            return new string((name ?? "").Where(c => !char.IsWhiteSpace(c) && c != '_').Select(char.ToLowerInvariant).ToArray());
        }
    }
}
