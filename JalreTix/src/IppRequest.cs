using System.Text;

namespace JalreTix
{
    /// <summary>
    /// The header of an IPP request: version, operation, request id and the attributes up to the
    /// end-of-attributes tag. Reading stops there, so what is left in the stream is the document.
    /// </summary>
    public class IppRequest
    {
        readonly Dictionary<string, (IppTags Tag, byte[] Value)> _attributes = new(StringComparer.OrdinalIgnoreCase);

        public byte VersionMajor { get; set; }
        public byte VersionMinor { get; set; }
        public IppOperation Operation { get; set; }
        public int RequestId { get; set; }

        /// <summary>The first value of an attribute as text, or null.</summary>
        public string Get(string name) =>
            _attributes.TryGetValue(name, out var a) ? Encoding.UTF8.GetString(a.Value) : null;

        /// <summary>The first value of an integer or enum attribute, or null.</summary>
        public int? GetInteger(string name) =>
            _attributes.TryGetValue(name, out var a) && a.Value.Length == 4 && a.Tag is IppTags.Integer or IppTags.Enum
                ? ToInt(a.Value, 0) : null;

        /// <summary>Throws when the stream ends before the end-of-attributes tag.</summary>
        public static IppRequest Read(Stream stream)
        {
            var header = ReadBytes(stream, 8);
            var request = new IppRequest
            {
                VersionMajor = header[0],
                VersionMinor = header[1],
                Operation = (IppOperation)(header[2] << 8 | header[3]),
                RequestId = ToInt(header, 4),
            };

            while (true)
            {
                var tag = stream.ReadByte();
                if (tag < 0) throw new EndOfStreamException("IPP request without end-of-attributes tag");
                if (tag == (int)IppTags.EndOfAttributesTag) return request;
                // Other delimiters only open a group
                if (tag < 0x10) continue;

                var nameBytes = ReadBytes(stream, ReadShort(stream));
                var value = ReadBytes(stream, ReadShort(stream));

                // An empty name is one more value of the attribute before; only the first is kept.
                if (nameBytes.Length == 0) continue;
                var name = Encoding.UTF8.GetString(nameBytes);
                if (!request._attributes.ContainsKey(name)) request._attributes[name] = ((IppTags)tag, value);
            }
        }

        static int ToInt(byte[] b, int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];

        static int ReadShort(Stream stream)
        {
            var b = ReadBytes(stream, 2);
            return b[0] << 8 | b[1];
        }

        static byte[] ReadBytes(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0) throw new EndOfStreamException("IPP request cut short");
                read += n;
            }
            return buffer;
        }
    }
}
