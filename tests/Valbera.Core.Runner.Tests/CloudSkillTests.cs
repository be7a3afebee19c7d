/*
 * Runs CloudSkill against a local server that serves the conversion routes under /api, where
 * InitializeAsync points ServiceEndpoints.ApiUrl. RequestFor writes an input file into the test's
 * temporary folder and builds a request for the text skill with Extension md. The tests check the
 * file the service's answer is saved to. They also check the CorruptedFileException, carrying the
 * service's error text, for an input the service refuses.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using StandInServer;
using Valbera.Core;
using Valbera.Core.Plugins;
using Valbera.Integration;
using Valbera.Integration.Exceptions;

namespace Valbera.Core.Runner.Tests;

/// <summary>
/// A cloud skill's run against the conversion service stand-in on a free loopback port: upload, status, download.
/// </summary>
public class CloudSkillTests : IAsyncLifetime
{
    /// <summary>
    /// The smallest IRunArguments a run takes: a fresh cancellation source, a progress sink nothing
    /// reads here, and no webhook.
    /// </summary>
    private sealed class RunArguments : IRunArguments
    {
        public CancellationTokenSource CancellationTokenSource { get; set; } = new();
        public IProgress<int> Progress { get; set; } = new Progress<int>();
        public string WebhookUrl { get; set; }
        public Dictionary<string, string> EnvironmentSettings { get; set; } = new();
    }

    /// <summary>
    /// The folder name is unique per instance, so each test writes into a folder of its own,
    /// removed in DisposeAsync.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "valbera-cloud-" + Guid.NewGuid().ToString("N"));
    private WebApplication _server;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_folder);
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _server = builder.Build();
        _server.MapGroup("api").MapConversionRoutes();
        await _server.StartAsync();
        ServiceEndpoints.ApiUrl = _server.Urls.First() + "/api";
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_folder, true);
    }

    private SkillRequest RequestFor(string name, byte[] content)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, content);
        // The input's format is given as txt, while the Extension parameter asks for md.
        return new SkillRequest
        {
            Input = [new FileInput(path, "txt")],
            Model = new ParameterModel(new Dictionary<string, object> { ["Extension"] = "md" }),
            SkillId = "Valbera.Plugin.Text.UpperCase"
        };
    }

    [Fact]
    public async Task CloudSkillSavesWhatTheServiceMadeOfTheUploadUnderTheInputsName()
    {
        // notes.txt with Extension md is saved as notes.md, holding the upper-cased text.
        var result = await new CloudSkill(null).Run(RequestFor("notes.txt", "cloud text"u8.ToArray()), new RunArguments());

        var output = Assert.Single(result.Output);
        Assert.Equal("notes.md", Path.GetFileName(output.ContentPath));
        Assert.Equal("CLOUD TEXT", File.ReadAllText(output.ContentPath));
    }

    [Fact]
    public async Task FileTheServiceRejectsFailsAsCorrupted()
    {
        // Two bytes that are not text. The service's refusal surfaces as CorruptedFileException
        // carrying the service's message.
        var e = await Assert.ThrowsAsync<CorruptedFileException>(() => new CloudSkill(null).Run(RequestFor("bad.txt", [0x00, 0xFF]), new RunArguments()));

        Assert.Contains("The file is not text.", e.ErrorText);
    }
}
