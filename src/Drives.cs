using System;
using System.Globalization;

namespace Tia.Core
{
    // Value helpers of the drive verbs: answers that stay well-formed JSON, and the limit check of a
    // drive parameter.
    public static class Drives
    {
        // Scalars pass through; everything else becomes its string form (as DriveModules.Scalar).
        public static object Scalar(object value)
        {
            if (value == null) return null;
            Type t = value.GetType();
            return value is string || value is bool || t.IsPrimitive || value is decimal ? value : value.ToString();
        }

        // Why the value lies outside [min, max] ("below the minimum", "above the maximum"), or null
        // when it is inside. A limit that is not a number (absent, text, "unavailable: ...") does
        // not bound, and a value that is not a number is not checked.
        public static string OutOfRange(object value, object min, object max)
        {
            double? v = AsNumber(value);
            if (v == null) return null;
            double? low = AsNumber(min), high = AsNumber(max);
            if (low != null && v.Value < low.Value) return "below the minimum";
            if (high != null && v.Value > high.Value) return "above the maximum";
            return null;
        }

        static double? AsNumber(object value)
        {
            if (value == null || value is bool) return null;
            if (value is string text)
            {
                double parsed;
                return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : (double?)null;
            }
            Type t = value.GetType();
            if (t.IsEnum || !(t.IsPrimitive || value is decimal)) return null;
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
    }
}
