using System.Text;

namespace JalreTix
{
    /// <summary>
    /// Writes an IPP response: the header, then attribute groups, then the end-of-attributes tag.
    /// </summary>
    public class IppWriter
    {
        readonly MemoryStream _stream = new();

        /// <summary>
        /// Echoes the request's version and id, and opens the operation group with the charset and
        /// language every response carries.
        /// </summary>
        public static IppWriter Response(IppRequest request, IppStatus status = IppStatus.Ok)
        {
            var w = new IppWriter();
            w._stream.WriteByte(request.VersionMajor);
            w._stream.WriteByte(request.VersionMinor);
            w.WriteShort((int)status);
            w.WriteInt(request.RequestId);
            return w.Group(IppTags.OperationAttributesTag)
                .Text(IppTags.Charset, "attributes-charset", "utf-8")
                .Text(IppTags.NaturalLanguage, "attributes-natural-language", "en");
        }

        public IppWriter Group(IppTags tag)
        {
            _stream.WriteByte((byte)tag);
            return this;
        }

        public IppWriter Text(IppTags tag, string name, params string[] values) =>
            Values(tag, name, values.Select(v => Encoding.UTF8.GetBytes(v)));

        public IppWriter Keyword(string name, params string[] values) => Text(IppTags.Keyword, name, values);

        public IppWriter Integer(string name, int value) => Values(IppTags.Integer, name, new[] { Int(value) });

        public IppWriter Boolean(string name, bool value) =>
            Values(IppTags.Boolean, name, new[] { new[] { (byte)(value ? 1 : 0) } });

        public IppWriter Enum<T>(string name, params T[] values) where T : struct, System.Enum =>
            Values(IppTags.Enum, name, values.Select(v => Int(Convert.ToInt32(v))));

        public IppWriter Range(string name, int lower, int upper) =>
            Values(IppTags.RangeOfInteger, name, new[] { Int(lower).Concat(Int(upper)).ToArray() });

        /// <summary>The same resolution across and down, in dots per inch (unit 3).</summary>
        public IppWriter Resolution(string name, int dpi) =>
            Values(IppTags.Resolution, name, new[] { Int(dpi).Concat(Int(dpi)).Concat(new byte[] { 3 }).ToArray() });

        /// <summary>One media-col collection per size, each holding a media-size of x and y in 1/100 mm.</summary>
        public IppWriter MediaCol(string name, params (int X, int Y)[] sizes)
        {
            for (var i = 0; i < sizes.Length; i++)
            {
                Value(IppTags.BegCollection, i == 0 ? name : "", new byte[0]);
                Member("media-size");
                Value(IppTags.BegCollection, "", new byte[0]);
                Member("x-dimension");
                Value(IppTags.Integer, "", Int(sizes[i].X));
                Member("y-dimension");
                Value(IppTags.Integer, "", Int(sizes[i].Y));
                Value(IppTags.EndCollection, "", new byte[0]);
                Value(IppTags.EndCollection, "", new byte[0]);
            }
            return this;
        }

        /// <summary>Closes the attributes; the bytes are the whole response.</summary>
        public byte[] End()
        {
            _stream.WriteByte((byte)IppTags.EndOfAttributesTag);
            return _stream.ToArray();
        }

        void Member(string memberName) => Value(IppTags.MemberAttrName, "", Encoding.UTF8.GetBytes(memberName));

        /// <summary>The first value carries the name, the others an empty one.</summary>
        IppWriter Values(IppTags tag, string name, IEnumerable<byte[]> values)
        {
            var first = true;
            foreach (var value in values)
            {
                Value(tag, first ? name : "", value);
                first = false;
            }
            return this;
        }

        void Value(IppTags tag, string name, byte[] value)
        {
            var nameBytes = Encoding.UTF8.GetBytes(name);
            _stream.WriteByte((byte)tag);
            WriteShort(nameBytes.Length);
            _stream.Write(nameBytes, 0, nameBytes.Length);
            WriteShort(value.Length);
            _stream.Write(value, 0, value.Length);
        }

        void WriteShort(int value)
        {
            _stream.WriteByte((byte)(value >> 8));
            _stream.WriteByte((byte)value);
        }

        void WriteInt(int value) => _stream.Write(Int(value), 0, 4);

        static byte[] Int(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
    }
}
