using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Tia.Core
{
    /// <summary>
    /// The tia-cli/unified-screen article (v1) that Unified.ExportScreen writes: read from a file
    /// into plain dictionaries, lists and primitives, checked, and taken apart for ImportScreen and
    /// ScreenLint.
    /// </summary>
    public static class UnifiedScreenFile
    {
        public const string Format = "tia-cli/unified-screen";
        public const int Version = 1;

        /// <summary>
        /// The article in FILE as plain objects. A key written twice in one object keeps its last
        /// value (as the JSON readers do); replaced counts those, so the import can say the file
        /// said more than it carried.
        /// </summary>
        public static Dictionary<string, object> Load(string file, out int replaced)
        {
            var doc = Read(file, out replaced) as Dictionary<string, object>;
            // An answer saved in the v2 envelope carries the article under data.
            object data;
            if (doc != null && !doc.ContainsKey("format") && doc.TryGetValue("data", out data) && data is Dictionary<string, object>) doc = (Dictionary<string, object>)data;
            if (doc == null) throw new ArgumentException("'" + file + "' is not a " + Format + " article: its top level is not a JSON object.");
            return doc;
        }

        /// <summary>Any JSON file as plain objects: Dictionary&lt;string, object&gt;, List&lt;object&gt;, string, bool, int, long, double or null.</summary>
        public static object Read(string file, out int replaced)
        {
            // A relative path is taken from the current folder; a missing file throws FileNotFoundException, which ErrorText names.
            return Parse(File.ReadAllText(file), file, out replaced);
        }

        public static object Parse(string text, string source, out int replaced)
        {
            replaced = 0;
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
            {
                try
                {
                    if (!reader.Read()) throw new ArgumentException("'" + source + "' is empty: it holds no JSON.");
                    object value = Value(reader, ref replaced);
                    // Anything after the first value is a second document glued on, not part of this one.
                    if (reader.Read() && reader.TokenType != JsonToken.Comment)
                        throw new ArgumentException("'" + source + "' holds more than one JSON value (line " + reader.LineNumber + ").");
                    return value;
                }
                catch (JsonReaderException ex)
                {
                    throw new ArgumentException("'" + source + "' is not valid JSON: " + ex.Message);
                }
            }
        }

        static object Value(JsonTextReader reader, ref int replaced)
        {
            while (reader.TokenType == JsonToken.Comment) reader.Read();
            switch (reader.TokenType)
            {
                case JsonToken.StartObject:
                    var node = new Dictionary<string, object>(StringComparer.Ordinal);
                    while (reader.Read() && reader.TokenType != JsonToken.EndObject)
                    {
                        if (reader.TokenType == JsonToken.Comment) continue;
                        string key = (string)reader.Value;
                        reader.Read();
                        object value = Value(reader, ref replaced);
                        if (node.ContainsKey(key)) replaced++;
                        node[key] = value;
                    }
                    return node;
                case JsonToken.StartArray:
                    var list = new List<object>();
                    while (reader.Read() && reader.TokenType != JsonToken.EndArray)
                    {
                        if (reader.TokenType == JsonToken.Comment) continue;
                        list.Add(Value(reader, ref replaced));
                    }
                    return list;
                case JsonToken.Integer:
                    // Whole numbers come back as int where they fit, as ExportScreen wrote them.
                    if (reader.Value is long l && l >= int.MinValue && l <= int.MaxValue) return (int)l;
                    return reader.Value;
                case JsonToken.Float:
                case JsonToken.String:
                case JsonToken.Boolean:
                    return reader.Value;
                case JsonToken.Null:
                case JsonToken.Undefined:
                    return null;
                default:
                    throw new ArgumentException("Unexpected JSON token " + reader.TokenType + " at line " + reader.LineNumber + ".");
            }
        }

        /// <summary>
        /// Throws unless the article is one ExportScreen writes: format tia-cli/unified-screen,
        /// version 1, a screen name and a list of items that each carry a kind and a name.
        /// </summary>
        public static void Check(Dictionary<string, object> doc)
        {
            if (doc == null) throw new ArgumentException("No screen article: pass --file with the JSON export-unified-screen wrote.");
            object format, version, screen, items;
            doc.TryGetValue("format", out format);
            if (!Format.Equals(format))
                throw new ArgumentException("Not a screen article: format is '" + format + "', expected '" + Format + "' (export-unified-screen --out FILE writes one).");
            doc.TryGetValue("version", out version);
            long number;
            if (version == null || !long.TryParse(Convert.ToString(version, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) || number != Version)
                throw new ArgumentException("Screen article version '" + version + "' is not supported: this tia reads version " + Version + ".");
            if (!doc.TryGetValue("screen", out screen) || !(screen is string) || ((string)screen).Length == 0)
                throw new ArgumentException("The screen article names no screen: the key 'screen' must be a non-empty string.");
            if (!doc.TryGetValue("items", out items) || !(items is IList))
                throw new ArgumentException("The screen article has no 'items' list.");
            int index = 0;
            foreach (object item in (IList)items)
            {
                var node = item as Dictionary<string, object>;
                // Each item is created by kind and addressed by name, so both are needed before anything is written.
                if (node == null) throw new ArgumentException("items[" + index + "] is not an object.");
                object kind, name;
                if (!node.TryGetValue("kind", out kind) || !(kind is string) || ((string)kind).Length == 0)
                    throw new ArgumentException("items[" + index + "] has no kind (the item type, e.g. HmiButton).");
                if (!node.TryGetValue("name", out name) || !(name is string) || ((string)name).Length == 0)
                    throw new ArgumentException("items[" + index + "] (" + kind + ") has no name.");
                index++;
            }
            object lost;
            if (doc.TryGetValue("notCaptured", out lost) && lost != null && !(lost is IList))
                throw new ArgumentException("The screen article's 'notCaptured' is not a list.");
        }

        /// <summary>The article's items, in article order (Check has run).</summary>
        public static List<Dictionary<string, object>> Items(Dictionary<string, object> doc)
        {
            return ((IList)doc["items"]).Cast<Dictionary<string, object>>().ToList();
        }

        /// <summary>
        /// What the export refused to carry (its notCaptured list): links to objects outside the
        /// screen, reads that failed, nesting cut off. They come with the article and are not
        /// written by the import.
        /// </summary>
        public static List<object> Refusals(Dictionary<string, object> doc)
        {
            object lost;
            return doc.TryGetValue("notCaptured", out lost) && lost is IList ? ((IList)lost).Cast<object>().ToList() : new List<object>();
        }

        /// <summary>A point's X or Y as the article recorded it in its attributes.</summary>
        public static int Coordinate(Dictionary<string, object> node, string name)
        {
            object attributes, value;
            var values = node.TryGetValue("attributes", out attributes) ? attributes as Dictionary<string, object> : null;
            if (values == null || !values.TryGetValue(name, out value) || value == null)
                throw new ArgumentException("the point has no " + name + " in its attributes");
            double number;
            if (!double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                throw new ArgumentException("the point's " + name + " '" + value + "' is not a number");
            return (int)Math.Round(number);
        }
    }
}
