/*
 * DetectorRule holds one rule of a rule-based file type detector, a flat bag of optional fields
 * whose meaning depends on Kind. ParseList turns a JSON array into rules, and ToJson writes them
 * back. Bad input never throws: it comes back as rules of Kind "Invalid". A private converter lets
 * Value be written as a string, number or boolean. EffectiveWindow bounds the search window, and
 * ToString renders a rule as a readable clause such as "Not Mask ... at 0".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valbera.Integration.Meta.FileTypeDetector
{
    /// <summary>
    /// Template for one rule of the rule-based file type detector. The order of properties
    /// determines the rendered JSON.
    /// </summary>
    public class DetectorRule
    {
        /// <summary>
        /// The Kind strings that ToString recognises. Any other Kind, including the "Invalid"
        /// placeholder made by ParseList, falls to its "unknown kind" branch.
        /// </summary>
        public const string MaskKind = "Mask";
        public const string ContainsKind = "Contains";
        public const string ZipEntryKind = "ZipEntry";
        public const string OleStreamKind = "OleStream";
        public const string SfntKind = "Sfnt";
        public const string DicomKind = "Dicom";
        public const string XmlRootKind = "XmlRoot";
        public const string FtypBrandKind = "FtypBrand";
        public const string ZipContainerXmlRootKind = "ZipContainerXmlRoot";
        public const string SidplayerMusKind = "SidplayerMus";
        public const string DynamicPublisherStampKind = "DynamicPublisherStamp";
        public const string SizeKind = "Size";

        /// <summary>The window in which a Contains rule looks when Window is not set</summary>
        public const int DefaultWindow = 4096;
        /// <summary>The largest window a Contains rule searches even when it states a larger one</summary>
        public const int MaxWindow = 65536;
        internal const int ScoreWeight = 8;

        /// <summary>
        /// Shared by ParseList and ToJson. Property names match on read whatever their case. On
        /// write, WhenWritingDefault leaves out null strings, a false Not, a zero Position or
        /// Window and a zero-valued Origin. Reading the result back restores those same defaults.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault
        };

        public string Kind { get; set; }
        public bool Not { get; set; }
        public int Position { get; set; }
        public FileTypeDetectorDefinition.PositionOrigin Origin { get; set; }
        public string Bytes { get; set; }
        public string Mask { get; set; }
        public string Text { get; set; }
        public string Hex { get; set; }
        public string Encoding { get; set; }
        public int Window { get; set; }
        public string Glob { get; set; }
        public string Name { get; set; }
        public string Table { get; set; }
        public string Tag { get; set; }
        /// <summary>Compared value of a Dicom, FtypBrand or Size rule; the JSON scalar form is lenient (string or number)</summary>
        [JsonConverter(typeof(StringOrNumberJsonConverter))]
        public string Value { get; set; }
        public string Namespace { get; set; }

        /// <summary>
        /// Never throws for malformed JSON. Empty or whitespace text and the literal null both give
        /// an empty list. A JsonException, for example from a non-array root, gives a list holding
        /// one "Invalid" rule instead of a partial result.
        /// </summary>
        public static System.Collections.Generic.List<DetectorRule> ParseList(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new System.Collections.Generic.List<DetectorRule>();
            }
            try
            {
                var rules = JsonSerializer.Deserialize<System.Collections.Generic.List<DetectorRule>>(json, JsonOptions);
                if (rules == null)
                {
                    return new System.Collections.Generic.List<DetectorRule>();
                }
                // Null array elements become "Invalid" rules in place, so the list keeps its
                // length and every later rule keeps its index.
                for (int i = 0; i < rules.Count; i++)
                {
                    if (rules[i] == null)
                    {
                        rules[i] = new DetectorRule {Kind = "Invalid"};
                    }
                }
                return rules;
            }
            catch (JsonException)
            {
                return new System.Collections.Generic.List<DetectorRule> {new DetectorRule {Kind = "Invalid"}};
            }
        }

        public static string ToJson(System.Collections.Generic.IEnumerable<DetectorRule> rules)
        {
            return JsonSerializer.Serialize(rules, JsonOptions);
        }

        /// <summary>JSON rule files may state a value as a string, a number or a boolean, so Value accepts any of them</summary>
        private sealed class StringOrNumberJsonConverter : JsonConverter<string>
        {
            /// <summary>
            /// Numbers are turned into text: 42 becomes "42", and 1.5 becomes "1.5" in invariant
            /// culture. A value too large for Int64, such as 1e20, goes through GetDouble instead.
            /// </summary>
            public override string Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
            {
                if (reader.TokenType == JsonTokenType.Number)
                {
                    long integer;
                    return reader.TryGetInt64(out integer)
                        ? integer.ToString()
                        : reader.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                // Booleans become the lowercase words "true" and "false". Any other token is read
                // as a string.
                switch (reader.TokenType)
                {
                    case JsonTokenType.True:
                        return "true";
                    case JsonTokenType.False:
                        return "false";
                    default:
                        return reader.GetString();
                }
            }

            /// <summary>
            /// Value is always written as a JSON string. A rule read with the number 42 is
            /// therefore written back as "42".
            /// </summary>
            public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
            {
                writer.WriteStringValue(value);
            }
        }

        /// <summary>
        /// A Window of zero or below means unset and gives 4096. A Window of 100000 is capped to
        /// 65536, and a Window of 500 stays 500.
        /// </summary>
        internal int EffectiveWindow
        {
            get { return Window > 0 ? System.Math.Min(Window, MaxWindow) : DefaultWindow; }
        }

        /// <summary>
        /// Builds one clause from only the fields that the rule's Kind uses, then adds "Not " in
        /// front when Not is set.
        /// </summary>
        public override string ToString()
        {
            string clause;
            switch (Kind)
            {
                case MaskKind:
                    clause = "Mask " + Bytes + "&" + Mask + " at " + Position + (Origin == FileTypeDetectorDefinition.PositionOrigin.EOF ? " from end" : "");
                    break;
                case ContainsKind:
                    // Hex takes precedence over Text whenever both are present. Text is shown in
                    // quotes, and the window shown is the bounded EffectiveWindow rather than the
                    // raw Window.
                    clause = "Contains " + (Hex != null ? Hex : "\"" + Text + "\"") + " in " + EffectiveWindow + " bytes" +
                             (Origin == FileTypeDetectorDefinition.PositionOrigin.EOF ? " from end" : "");
                    break;
                case ZipEntryKind:
                    clause = "ZipEntry " + Glob;
                    break;
                case OleStreamKind:
                    clause = "OleStream " + Name;
                    break;
                case SfntKind:
                    clause = "Sfnt table " + Table;
                    break;
                case DicomKind:
                    clause = "Dicom (" + Tag + ") = " + Value;
                    break;
                case XmlRootKind:
                    // The " in " namespace part appears only when Namespace is non-empty.
                    clause = "XmlRoot " + Name + (string.IsNullOrEmpty(Namespace) ? "" : " in " + Namespace);
                    break;
                case ZipContainerXmlRootKind:
                    clause = "ZipContainerXmlRoot " + Name + (string.IsNullOrEmpty(Namespace) ? "" : " in " + Namespace);
                    break;
                case FtypBrandKind:
                    // FtypBrand clauses also report EffectiveWindow, so a brand rule without a
                    // Window shows 4096 bytes.
                    clause = "FtypBrand " + Name + " = " + Value + " in " + EffectiveWindow + " bytes";
                    break;
                case SidplayerMusKind:
                    clause = "SidplayerMus voice structure";
                    break;
                case DynamicPublisherStampKind:
                    clause = "Dynamic Publisher stamp header and size";
                    break;
                case SizeKind:
                    clause = "Size " + Value + " bytes";
                    break;
                default:
                    // Kind is printed as it stands, so a null Kind yields "unknown kind " with
                    // nothing after it.
                    clause = "unknown kind " + Kind;
                    break;
            }
            return Not ? "Not " + clause : clause;
        }
    }
}
