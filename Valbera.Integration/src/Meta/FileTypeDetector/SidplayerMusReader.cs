namespace Valbera.Integration.Meta.FileTypeDetector;

/// <summary>
/// C64 SID musicplayer .MUS format.
/// Header after the 2-byte load address: three little-endian section lengths, followed by
/// the sections themselves; each section ends in an HLT opcode (0x14F, big-endian).
/// </summary>
internal static class SidplayerMusReader
{
    private const ushort HltCommand = 0x14F;

    public static bool? Matches(DetectorRule rule, FileProbe probe)
    {
        // Without the load address and the three lengths the header cannot be read.
        if (probe.Length < 2 + 6)
            return false;
        byte[] head = probe.Read(2, 6);
        // Null passes the exhausted budget through as inconclusive.
        if (head == null) return null;
        if (head.Length < 6)
            return false;

        // Example: lengths 16, 32 and 48 give payload 24, play 56 and end 104.
        int payload = 2 + 6 + ReadUInt16LE(head, 0);
        int play = payload + ReadUInt16LE(head, 2);
        int end = play + ReadUInt16LE(head, 4);
        if (end > probe.Length)
            return false;

        // The HLT opcodes sit just before each of the three section ends.
        int size = end - payload + 2;
        // Starting 2 bytes early puts index 0 at the first HLT. With the example above, the HLTs
        // sit at offsets 22, 54 and 102, and size is 82.
        byte[] tail = probe.Read(payload - 2, size);
        if (tail == null) return null;
        if (tail.Length < size)
            return false;
        bool ok = ReadUInt16BE(tail, 0) == HltCommand
            && ReadUInt16BE(tail, play - payload) == HltCommand
            && ReadUInt16BE(tail, end - payload) == HltCommand;
        return ok;
    }

    private static ushort ReadUInt16LE(byte[] b, int i) => (ushort)(b[i] | (b[i + 1] << 8));
    private static ushort ReadUInt16BE(byte[] b, int i) => (ushort)((b[i] << 8) | b[i + 1]);
}
