/*
 * Runs a recipe's jobs end to end against a local ASP.NET Core server that hosts meta routes and a
 * plugin feed. InitializeAsync starts the server, then points the static NugetUrl and PluginsPath
 * at it and at a temp folder. RunnerFor builds a blueprint through CloudPluginManager and wraps it
 * in a DefaultRunner. RunBehindTheGates drives every job through the runner's own steps: create,
 * prepare and run each step in turn, then save, or fail on any exception. The tests check job
 * states, the output files the path template names, and the conflict strategies.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using StandInServer;
using Valbera.Core;
using Valbera.Core.PathTemplates;
using Valbera.Core.Plugins;
using Valbera.Core.Recipes;
using Valbera.Integration;

namespace Valbera.Core.Runner.Tests;

/// <summary>
/// Jobs of the stand-in plugin (stubs/Plugin), offered by the meta stand-in, downloaded from the plugin feed stand-in
/// (both on a free loopback port) and loaded by NugetPackagePluginLoader. Every run starts behind the licence checks: the cost check of Prepare and the
/// node each step is metered as are not called; the test runs the steps, the save and the failure as the job loop does.
/// </summary>
public class RunnerTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own input, output and
    /// plugins folders under this one, and DisposeAsync deletes them all.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "valbera-runner-" + Guid.NewGuid().ToString("N"));
    private WebApplication _server;

    private string Input => Path.Combine(_folder, "in");
    private string Output => Path.Combine(_folder, "out");

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Input);
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the OS choose a free loopback port; the real address is read back from
        // _server.Urls once the server has started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _server = builder.Build();
        // Manifests come from the default folder, while the plugin packages are served from the
        // "nuget" group on the same server.
        _server.MapGroup("meta").MapMetaRoutes(MetaRoutes.DefaultManifestFolder);
        _server.MapGroup("nuget").MapPluginFeedRoutes();
        await _server.StartAsync();

        // Both settings are static and process-wide, and the URL is only known after StartAsync.
        // Downloads go to this server and the plugin cache lands under the test folder, where the
        // first test looks for the package.
        ServiceEndpoints.NugetUrl = _server.Urls.First() + "/nuget";
        NugetPackagePluginLoader.PluginsPath = Path.Combine(_folder, "plugins");
    }

    public async Task DisposeAsync()
    {
        // The server is disposed before the folder is deleted recursively, which also removes
        // downloaded plugins and outputs.
        await _server.DisposeAsync();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Writes into the input folder that InitializeAsync created. The returned full path serves
    /// both as the FileInput path and as the key for finding a job by its input.
    /// </summary>
    private string InputFile(string name, byte[] content)
    {
        var path = Path.Combine(Input, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    private string InputFile(string name, string text) => InputFile(name, System.Text.Encoding.UTF8.GetBytes(text));

    private async Task<(DefaultRunner Runner, Solution Solution)> RunnerFor(string[] commands, string pathTemplate,
        OutputFileNameConflictStrategies conflictStrategy, params string[] inputs)
    {
        // Each command becomes one step, in the given order; the order matters because each step
        // is prepared from the previous step's result.
        var recipe = new Recipe { Sequence = commands.Select(e => (IRecipeStep)new RecipeStep { Command = e }).ToList() };
        var errors = new List<Exception>();
        // Errors while building the blueprint go to this list instead of being thrown, so the
        // Assert.Empty below is what stops a partial blueprint from running.
        var manager = new CloudPluginManager((_, e) => errors.Add(e), ValberaServiceProvider.Current.HttpClientFactory, _server.Urls.First() + "/meta");
        // All inputs are declared as "txt", matching the type that each FileInput is given below.
        var blueprint = await manager.GetBlueprintAsync(recipe, ["txt"], null);
        Assert.Empty(errors);

        // Every input path becomes a FileInput typed "txt"; the runner later takes its jobs from
        // solution.Jobs.
        var solution = new Solution(new FileInputCollection(inputs.Select(e => new FileInput(e, "txt")).ToArray()), blueprint, recipe, null);
        var model = new RunModel
        {
            OutputDirectory = Output,
            PathTemplate = new PathTemplateParser().Parse(pathTemplate),
            OutputFileNameConflictStrategy = conflictStrategy
        };
        // The solution is returned alongside the runner because RunBehindTheGates reads Jobs and
        // SessionId from it.
        return (new DefaultRunner(Guid.Empty, "tests", model, solution, null, null, null), solution);
    }

    /// <summary>
    /// The jobs of the solution, each run as the job loop runs it, past the gates it calls.
    /// </summary>
    private static async Task<List<JobViewModel>> RunBehindTheGates(AbstractRunner runner, Solution solution)
    {
        var results = new List<JobViewModel>();
        for (var k = 0; k < solution.Jobs.Length; k++)
        {
            // k is both the index into solution.Jobs and the index passed to the runner for that
            // job.
            var job = await runner._CreateJob(solution.Jobs[k], k, solution.SessionId);
            var request = job.SkillRequest;
            SkillResult result = null;
            try
            {
                for (var i = 0; i < AbstractRunner._Steps(job).Length; i++)
                {
                    (request, var skill) = await runner._PrepareStep(job, i, request, result);
                    result = await runner._RunStep(job, i, request, skill);
                }

                // Reached only when every step succeeded. The save applies the path template and
                // conflict strategy, so under Skip a clash ends the job Aborted rather than Done.
                await runner._SaveJob(job, request, result, [], new Stopwatch());
            }
            catch (Exception e)
            {
                // Any exception from a step or from the save lands here with the last prepared
                // request. The loop goes on with the next job, so one failure never stops the
                // others.
                await runner._FailJob(job, e, request, [], new Stopwatch());
            }

            // The view model is read after the save or failure, so it carries the final state, the
            // files and any failure message.
            results.Add(job.ViewModel);
        }

        return results;
    }

    [Fact]
    public async Task RecipeOfTwoStepsRunsTheDownloadedPluginOnTwoFilesAndSavesWhereThePathTemplateSays()
    {
        var a = InputFile("a.txt", "Hello plugin");
        var b = InputFile("b.txt", "second file");
        // With template "<Filename>_done.<Extension>", a.txt run through "upper case" then
        // "convert to md" becomes a_done.md. The extension comes from the last step's output, not
        // from the input.
        var (runner, solution) = await RunnerFor(["upper case", "convert to md"], "<Filename>_done.<Extension>",
            OutputFileNameConflictStrategies.AppendNumber, a, b);

        var jobs = await RunBehindTheGates(runner, solution);

        Assert.All(jobs, e => Assert.Equal(JobStates.Done, e.State));
        // Shows that the plugin package was downloaded from the local feed into PluginsPath.
        Assert.True(File.Exists(Path.Combine(NugetPackagePluginLoader.PluginsPath, "Valbera.Plugin.Text.1.0.0.nupkg")));
        Assert.Equal("HELLO PLUGIN", File.ReadAllText(Path.Combine(Output, "a_done.md")));
        Assert.Equal("SECOND FILE", File.ReadAllText(Path.Combine(Output, "b_done.md")));
        // Each job lists only its own outputs: the job for a.txt has exactly a_done.md.
        Assert.Equal([Path.Combine(Output, "a_done.md")], jobs.Single(e => e.InputFiles[0].FullPath == a).OutputFiles.Select(e => e.FullPath));
    }

    [Fact]
    public async Task JobWhoseSkillFailsEndsFailedWithItsError()
    {
        // Raw bytes that the "upper case" skill rejects, as the failure message asserted below
        // shows.
        var binary = InputFile("c.txt", [0x00, 0xFF, 0xFE]);
        var (runner, solution) = await RunnerFor(["upper case"], "<Filename>.<Extension>", OutputFileNameConflictStrategies.Replace, binary);

        var job = Assert.Single(await RunBehindTheGates(runner, solution));

        Assert.Equal(JobStates.Failed, job.State);
        Assert.Contains("'c.txt' is not UTF-8 text.", job.FailedMessage);
        // FailedFile is the full input path that was handed to FileInput.
        Assert.Equal(binary, job.FailedFile);
        // Nothing may be written: the output folder is either absent or empty.
        Assert.False(Directory.Exists(Output) && Directory.EnumerateFiles(Output).Any());
    }

    [Fact]
    public async Task ExistingOutputFollowsTheConflictStrategy()
    {
        var a = InputFile("a.txt", "new text");
        // Seeds the output folder with a.txt so that "<Filename>.<Extension>" clashes for input
        // a.txt.
        Directory.CreateDirectory(Output);
        var existing = Path.Combine(Output, "a.txt");
        File.WriteAllText(existing, "old");

        var (appending, appendingSolution) = await RunnerFor(["upper case"], "<Filename>.<Extension>", OutputFileNameConflictStrategies.AppendNumber, a);
        var appended = Assert.Single(await RunBehindTheGates(appending, appendingSolution));

        Assert.Equal(JobStates.Done, appended.State);
        // Under AppendNumber the taken name a.txt becomes "a (1).txt", and the existing file keeps
        // its text.
        Assert.Equal("NEW TEXT", File.ReadAllText(Path.Combine(Output, "a (1).txt")));
        Assert.Equal("old", File.ReadAllText(existing));

        // A second runner on the same input and the same clashing file; "a (1).txt" from the first
        // run does not matter, because the target is still a.txt.
        var (skipping, skippingSolution) = await RunnerFor(["upper case"], "<Filename>.<Extension>", OutputFileNameConflictStrategies.Skip, a);
        var skipped = Assert.Single(await RunBehindTheGates(skipping, skippingSolution));

        // Skip ends the job Aborted, not Failed, with no output files and the old file untouched.
        Assert.Equal(JobStates.Aborted, skipped.State);
        Assert.Empty(skipped.OutputFiles);
        Assert.Equal("old", File.ReadAllText(existing));
    }
}
