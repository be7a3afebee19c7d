/*
 * Feeds temp files with chosen names and bytes to FileTypeDetector.GetBestMatch against every
 * known file type. Each test asserts which type won and how: by content (MetaScore), by a unique
 * extension, by fallback, or not at all.
 */
using Valbera.Integration.Meta;
using Valbera.Integration.Meta.FileTypeDetector;

namespace Valbera.Integration.Tests;

public class FileTypeDetectionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("valbera-detect").FullName;
    /// <summary>
    /// The full list of known types, so matching competes against everything rather than a chosen
    /// subset.
    /// </summary>
    private readonly List<FileType> _types = FileTypes.List.Value.Values.ToList();

    public void Dispose() => Directory.Delete(_dir, true);

    private FileInfo Make(string name, byte[] content)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, content);
        return new FileInfo(path);
    }

    /// <summary>
    /// Converts hex to bytes and zero-pads to padTo, 64 by default. For example, 8 hex-encoded
    /// bytes become those 8 plus 56 zeros, while input already at least padTo long is left as is.
    /// </summary>
    private static byte[] Bytes(string hex, int padTo = 64)
    {
        var bytes = Convert.FromHexString(hex);
        Array.Resize(ref bytes, Math.Max(bytes.Length, padTo));
        return bytes;
    }

    [Fact]
    public async Task PngWithoutExtensionIsDetectedByContent()
    {
        var file = Make("picture", Bytes("89504E470D0A1A0A0000000D49484452"));

        var (type, how) = await FileTypeDetector.GetBestMatch(file, _types);

        Assert.Equal("png", type?.Id);
        Assert.Equal(FileTypeDetector.FileMatchType.MetaScore, how);
    }

    [Fact]
    public async Task PdfUnderAnUnknownExtensionIsDetectedByContent()
    {
        var file = Make("report.qqq", Bytes("255044462D312E37"));

        var (type, how) = await FileTypeDetector.GetBestMatch(file, _types);

        Assert.Equal("pdf", type?.Id);
        Assert.Equal(FileTypeDetector.FileMatchType.MetaScore, how);
    }

    [Fact]
    public async Task GifWithoutExtensionIsDetectedByItsHeaderAndTrailer()
    {
        // padTo 0 means Math.Max keeps the original length, so no zero tail follows and the last
        // bytes stay at the end of the file.
        var file = Make("animation", Bytes("47494638396101000100800000000000FFFFFF2C00000000010001000002024401003B", 0));

        var (type, how) = await FileTypeDetector.GetBestMatch(file, _types);

        Assert.Equal("gif", type?.Id);
        Assert.Equal(FileTypeDetector.FileMatchType.MetaScore, how);
    }

    [Fact]
    public async Task AnExtensionOnlyOneTypeHasDecidesWithoutReadingTheContent()
    {
        // The same content the first test reads as png, under .txt: the extension decides, and the
        // result is Extension rather than MetaScore.
        var file = Make("notes.txt", Bytes("89504E470D0A1A0A0000000D49484452"));

        var (type, how) = await FileTypeDetector.GetBestMatch(file, _types);

        Assert.Equal("txt", type?.Id);
        Assert.Equal(FileTypeDetector.FileMatchType.Extension, how);
    }

    [Fact]
    public async Task SharedExtensionFallsBackWhenNoSignatureMatches()
    {
        // Content that matches no signature under an extension that, by the test's name, more than
        // one type claims; the fallback picks smp-1.
        var file = Make("sample.smp", Bytes("0102030405"));

        var (type, how) = await FileTypeDetector.GetBestMatch(file, _types);

        Assert.Equal("smp-1", type?.Id);
        Assert.Equal(FileTypeDetector.FileMatchType.Fallback, how);
    }

    [Fact]
    public async Task UnknownContentAndExtensionIsNotRecognised()
    {
        // Neither the extension nor the content is known, so the result is a null type with None.
        var file = Make("mystery.zzzq", Bytes("0011223344556677"));

        var (type, how) = await FileTypeDetector.GetBestMatch(file, _types);

        Assert.Null(type);
        Assert.Equal(FileTypeDetector.FileMatchType.None, how);
    }
}
