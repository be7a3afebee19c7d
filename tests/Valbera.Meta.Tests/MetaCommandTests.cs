/*
 * Runs CLI commands through CliParser.InvokeAsync with CliConsole's output and error redirected to
 * StringWriters. detect works on a local file, while skills queries a local meta server serving a
 * manifest folder the test writes. The process-wide MetaUrl is swapped for that test and restored
 * afterwards.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using StandInServer;
using Valbera.CLI;
using Valbera.Core;

/// <summary>
/// detect and skills through the CLI's own parser; skills asks the meta stand-in, hosted on a free loopback port
/// with a manifest folder of the test's own.
/// </summary>
public class MetaCommandTests : IDisposable
{
    /// <summary>
    /// Two skills accept png: one converts to jpg through ConvertPattern and one offers "resize". A
    /// png input therefore gets two commands.
    /// </summary>
    private const string ImagesPlugin = """
        <Plugin Id="Test.Images" Version="1.0.0" Category="Convert">
          <AssemblySkill Id="ImageToJpg" Produces="jpg">
            <Accepts><FileType>png;bmp</FileType></Accepts>
            <Commands><ConvertPattern Extension="jpg" /></Commands>
            <Action Type="Test.Images.ToJpg" />
          </AssemblySkill>
          <AssemblySkill Id="Resize" Category="Edit">
            <Accepts><FileType>png;jpg</FileType></Accepts>
            <Commands><Command>resize</Command></Commands>
            <Action Type="Test.Images.Resize" />
          </AssemblySkill>
        </Plugin>
        """;

    // A 1x1 PNG.
    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    /// <summary>
    /// A fresh temp folder for each test instance, deleted recursively in Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("valbera-meta-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private static async Task<(int Exit, string Out, string Error)> RunAsync(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        // CliConsole is static, so the writers are reset to null in finally even when the command
        // throws.
        CliConsole.Out = output;
        CliConsole.Error = error;
        try
        {
            // The exit code is returned as is, and the captured text is read only after the
            // command finishes.
            var exit = await CliParser.InvokeAsync(new CliHost(), args);
            return (exit, output.ToString(), error.ToString());
        }
        finally
        {
            CliConsole.Out = null;
            CliConsole.Error = null;
        }
    }

    [Fact]
    public async Task DetectDecidesAPngByItsContentWhenTheExtensionIsLeftOut()
    {
        // png content under a .txt name; with --no-extension the name is ignored, so the output
        // has to report a content match.
        var file = Path.Combine(_folder, "holiday.txt");
        File.WriteAllBytes(file, Png);

        var (exit, output, _) = await RunAsync("detect", file, "--no-extension");

        Assert.Equal(0, exit);
        Assert.Contains("png (", output);
        Assert.Contains("content matched", output);
    }

    [Fact]
    public async Task SkillsListsWhatTheMetaServiceOffersForTheDetectedType()
    {
        // The manifests folder the local meta server reads from.
        var manifests = Directory.CreateDirectory(Path.Combine(_folder, "manifests")).FullName;
        File.WriteAllText(Path.Combine(manifests, "images.xml"), ImagesPlugin);
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = builder.Build();
        server.MapGroup("meta").MapMetaRoutes(manifests);
        await server.StartAsync();
        var file = Path.Combine(_folder, "photo.png");
        File.WriteAllBytes(file, Png);

        // The previous MetaUrl is kept and restored in finally, because the value is shared by the
        // whole process.
        var metaUrl = ServiceEndpoints.MetaUrl;
        ServiceEndpoints.MetaUrl = server.Urls.First() + "/meta/";
        try
        {
            var (exit, output, error) = await RunAsync("skills", "-i", file);

            // The error text becomes the failure message if the exit code is not 0.
            Assert.True(exit == 0, error);
            // Both skills accept png, giving the count of 2, and ConvertPattern's jpg extension
            // appears as "convert to jpg".
            Assert.Contains("What Valbera can do with png files (2 commands)", output);
            Assert.Contains("resize", output);
            Assert.Contains("convert to jpg", output);
        }
        finally
        {
            ServiceEndpoints.MetaUrl = metaUrl;
        }
    }

    [Fact]
    public async Task SkillsOnAMissingFileIsAUsageErrorNamingIt()
    {
        // This path is never created.
        var missing = Path.Combine(_folder, "missing.png");

        var (exit, _, error) = await RunAsync("skills", "-i", missing);

        // A missing input is a usage error, and the message names the full path.
        Assert.Equal(ExitCode.UsageError, exit);
        Assert.Contains($"Not found: {missing}", error);
    }
}
