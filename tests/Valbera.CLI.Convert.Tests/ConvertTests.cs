/*
 * Drives the convert command in two ways against a local server serving the licence, meta and
 * plugin-feed routes. Once it runs through Program.RunAsync, where the licence refusal ends the
 * run. Otherwise it runs through a CliController built by ControllerFor, whose PrepareRunAsync and
 * CliRunner steps the tests call themselves. InitializeAsync must run first: it starts the server
 * and points the static ServiceEndpoints and NugetPackagePluginLoader.PluginsPath at it and at the
 * test folder. Inputs come from InputFile, and DisposeAsync deletes the folder with everything
 * written under it.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using StandInServer;
using Valbera.CLI;
using Valbera.CLI.Progress;
using Valbera.Core;
using Valbera.Core.Plugins;
using Valbera.Integration;

namespace Valbera.CLI.Convert.Tests;

/// <summary>
/// lordaza's convert (the root command) against the stand-in server, in-process on a free loopback port: from
/// Program.RunAsync it ends in the licence service's refusal; the conversion behind the checks starts by the
/// test's own call past them.
/// </summary>
public class ConvertTests : IAsyncLifetime
{
    /// <summary>
    /// The folder gets a new name per instance, and xUnit creates a new instance for each test, so
    /// tests never share inputs or outputs.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "valbera-convert-" + Guid.NewGuid().ToString("N"));
    private WebApplication _server;

    /// <summary>
    /// The output folder sits inside the test folder, and only the conversion test creates it.
    /// </summary>
    private string Output => Path.Combine(_folder, "out");

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_folder);
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _server = builder.Build();
        // Three route groups live on one server, and the endpoints below add the same prefixes to
        // the bound address.
        _server.MapGroup("license").MapLicenseRoutes();
        _server.MapGroup("meta").MapMetaRoutes(MetaRoutes.DefaultManifestFolder);
        _server.MapGroup("nuget").MapPluginFeedRoutes();
        await _server.StartAsync();

        // The URL is taken after StartAsync, when the bound port is known.
        var url = _server.Urls.First();
        ServiceEndpoints.LicenseUrl = url + "/license/";
        ServiceEndpoints.MetaUrl = url + "/meta";
        ServiceEndpoints.NugetUrl = url + "/nuget";
        // Downloaded plugins land inside the test folder, so the recursive delete in DisposeAsync
        // removes them too.
        NugetPackagePluginLoader.PluginsPath = Path.Combine(_folder, "plugins");
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Writes the text to a file in the test folder and returns its full path, ready for -i.
    /// </summary>
    private string InputFile(string name, string text)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task ConvertFromMainEndsInTheLicenceRefusal()
    {
        var a = InputFile("a.txt", "first");
        var b = InputFile("b.txt", "second");
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        CliConsole.Out = stdout;
        CliConsole.Error = stderr;
        int exitCode;
        try
        {
            // Only CliConsole is redirected here; no output or error writers are passed to
            // RunAsync.
            exitCode = await Program.RunAsync(["-i", a, b, "-c", "upper case", "-o", Output, "--json"], new CliHost(_ => null));
        }
        finally
        {
            CliConsole.Out = null;
            CliConsole.Error = null;
            CliConsole.Json = false;
        }

        // The licence stand-in refuses the anonymous registration that the activation asks for.
        Assert.Equal(6, exitCode);
        using var document = JsonDocument.Parse(stdout.ToString());
        Assert.Equal("error", document.RootElement.GetProperty("status").GetString());
        var error = document.RootElement.GetProperty("error");
        Assert.Equal("ServiceError", error.GetProperty("code").GetString());
        Assert.Equal("Valbera's licence service answered REJECTED (401).", error.GetProperty("message").GetString());
        Assert.Equal("lordaza doctor", error.GetProperty("next").GetString());
        // The refusal comes before any output is written: the -o folder was never created.
        Assert.False(Directory.Exists(Output));
    }

    /// <summary>
    /// The command line as lordaza parses and binds it, and the controller the conversion services put together
    /// for it (with the plugin manager of the meta service stand-in).
    /// </summary>
    private static (CliController Controller, CliArguments Arguments, CoreServices Core) ControllerFor(params string[] args)
    {
        var host = new CliHost(_ => null);
        // Build also hands back the convert command, which Bind needs below.
        var root = CliParser.Build(host, out var convert);
        var parsed = CliParser.Parse(root, args);
        // A parse error in a test's own arguments fails here, before anything is bound.
        Assert.Empty(parsed.Errors);
        // The current directory is the base for relative paths. The tests pass absolute ones.
        var arguments = convert.Bind(parsed, Directory.GetCurrentDirectory(), host);
        var core = host.Core(null);
        // Each call builds the controller from a fresh container, so nothing resolved here is
        // shared between tests.
        var controller = new ServiceCollection().AddConversionServices(core, arguments).BuildServiceProvider().GetRequiredService<CliController>();
        return (controller, arguments, core);
    }

    [Fact]
    public async Task ConversionBehindTheChecksWritesEachInputWhereOutputAndTemplateSay()
    {
        var a = InputFile("a.txt", "Hello plugin");
        var b = InputFile("b.txt", "second file");
        Directory.CreateDirectory(Output);
        // With the template <Filename>_up.<Extension>, a.txt becomes a_up.txt and b.txt becomes
        // b_up.txt in Output.
        var (controller, arguments, core) = ControllerFor("-i", a, b, "-c", "upper case", "-o", Output, "--output-template", "<Filename>_up.<Extension>");

        // Past the plan gate: the inputs, the skill (downloaded from the plugin feed stand-in) and the solution.
        var (exitCode, prepared) = await controller.PrepareRunAsync(arguments.Recipe, null);
        Assert.Equal(0, exitCode);

        // Past the batch gate, the cost check and each job's metering node: the jobs as the runner's loop runs them.
        var solution = prepared.Solution;
        // The runner is built from the prepared solution and the controller's run model, with the
        // logger, licence service and font resolver from ControllerFor's core.
        var runner = new CliRunner(Guid.Empty, "tests", controller.GetRunModel(solution), solution, arguments, core.Logger, core.LicenseService, core.FontResolver);
        using (var bars = new ProgressBarManager(false, true))
        {
            // The progress bars are sized to the number of jobs before the loop creates the jobs.
            runner.UseProgressBars(bars, solution.Jobs.Length);
            for (var k = 0; k < solution.Jobs.Length; k++)
            {
                var job = await runner._CreateJob(solution.Jobs[k], k, solution.SessionId);
                var request = job.SkillRequest;
                // The result is null before the first step. Each later step's preparation receives
                // the previous step's result.
                SkillResult result = null;
                job.ViewModel.State = JobStates.InProgress;
                for (var i = 0; i < AbstractRunner._Steps(job).Length; i++)
                {
                    (request, var skill) = await runner._PrepareStep(job, i, request, result);
                    result = await runner._RunStep(job, i, request, skill);
                }
                // Saves the job with the last request and result, passing an empty list and a
                // fresh stopwatch.
                await runner._SaveJob(job, request, result, [], new Stopwatch());
            }
        }

        // The exit code is computed from the runner's results. Each input's text must appear
        // upper-cased in its own file.
        Assert.Equal(0, controller.JobsExitCode(runner.Results));
        Assert.Equal("HELLO PLUGIN", File.ReadAllText(Path.Combine(Output, "a_up.txt")));
        Assert.Equal("SECOND FILE", File.ReadAllText(Path.Combine(Output, "b_up.txt")));
        // Single finds the one result for each input and fails unless there is exactly one.
        Assert.Equal([Path.Combine(Output, "a_up.txt")], runner.Results.Single(r => r.InputFiles[0] == a).OutputFiles);
        Assert.Equal([Path.Combine(Output, "b_up.txt")], runner.Results.Single(r => r.InputFiles[0] == b).OutputFiles);
    }

    [Fact]
    public async Task CommandNoSkillKnowsIsTheNoSkillError()
    {
        var a = InputFile("a.txt", "text");
        var (controller, arguments, _) = ControllerFor("-i", a, "-c", "frobnicate the file", "-o", _folder);

        // ThrowsAnyAsync accepts any exception type; only the mapping below is checked.
        var e = await Assert.ThrowsAnyAsync<Exception>(() => controller.PrepareRunAsync(arguments.Recipe, null));

        // What the host makes of it for the output and the exit code.
        var error = CliErrors.FromException(e);
        // The unknown command maps to NoSkill with exit 3, and its message repeats the command
        // text.
        Assert.Equal(CliErrorCode.NoSkill, error.Code);
        Assert.Equal(3, error.ExitCode);
        Assert.Contains("frobnicate the file", error.Message);
    }

    [Fact]
    public async Task ParameterTheSkillDoesNotHaveIsRefusedBeforeAnythingRuns()
    {
        var a = InputFile("a.txt", "text");
        // --Quality 80 has the skill-parameter form, but the upper case skill has no such
        // parameter.
        var (controller, arguments, _) = ControllerFor("-i", a, "-c", "upper case", "-o", _folder, "--Quality", "80");

        var (exitCode, prepared) = await controller.PrepareRunAsync(arguments.Recipe, null);

        // The run is refused with exit 2 and no prepared run, and the error is read from
        // controller.Result.
        Assert.Equal(2, exitCode);
        Assert.Null(prepared);
        Assert.Equal(CliErrorCode.ParameterInvalid, controller.Result.Error.Code);
        Assert.StartsWith("Parameter 'Quality' is not a parameter of this skill.", controller.Result.Error.Message);
        // Next is a ready command that describes the skill for this input, with both values
        // quoted.
        Assert.Equal($"lordaza skills describe \"upper case\" -i \"{a}\"", controller.Result.Error.Next);
        // The output folder is the test folder itself, and it still holds only the input.
        Assert.Equal(["a.txt"], Directory.EnumerateFiles(_folder).Select(Path.GetFileName));
    }
}
