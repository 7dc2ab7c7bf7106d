using System;

namespace Tia.Core
{
    /// <summary>A licence that is missing, malformed or does not verify. Messages start with "license: ".</summary>
    public class LicenseException : Exception
    {
        public LicenseException(string message) : base(message) { }
    }
}
