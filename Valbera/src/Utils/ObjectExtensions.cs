/*
 * Hashes any object by the bytes of its binary serialization, so objects whose serialized bytes
 * match get equal hash codes within one process.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Valbera.Utils;

public static class ObjectExtensions
{
    public static int ToStructuralHashCode(this object @object)
    {
        var hash = new HashCode();
        hash.AddBytes(@object.Serialize());
        return hash.ToHashCode();
    }

    private static byte[] Serialize(this object @object)
    {
        using var stream = new MemoryStream();
        // BinaryFormatter throws for types not marked serializable, so the hash fails for them
        // too.
        new BinaryFormatter().Serialize(stream, @object);
        return stream.ToArray();
    }
}
