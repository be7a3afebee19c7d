using System.Diagnostics;
using System.Reactive.Subjects;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using StandInServer;
using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.Core.Plugins;
using Valbera.Core.Recipes;
using Valbera.Integration;
using Valbera.License.Client;
using Valbera.ViewModels.Main.Jobs;
using Valbera.Views.Main.Jobs;
using Valbera.Views.Viewer;

namespace Valbera.Tests;

/// <summary>
/// The jobs screen behind the licence checks: the stand-in plugin, offered by the meta stand-in and downloaded from
/// the plugin feed stand-in (in-process, on a free loopback port), runs through the app's JobsRunner by the test's
/// own calls past the gates (the activation, the cost check and the metering nodes are not called).
/// </summary>
public class JobsTests
{
    [AvaloniaFact]
    public async Task The_run_behind_the_licence_check_shows_the_row_and_its_output_opens_in_the_viewer()
    {
        var folder = Directory.CreateTempSubdirectory("valbera-jobs").FullName;
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = builder.Build();
        server.MapGroup("meta").MapMetaRoutes(MetaRoutes.DefaultManifestFolder);
        server.MapGroup("nuget").MapPluginFeedRoutes();
        await server.StartAsync();
        ServiceEndpoints.NugetUrl = server.Urls.First() + "/nuget";
        NugetPackagePluginLoader.PluginsPath = Path.Combine(folder, "plugins");

        var input = Path.Combine(folder, "notes.txt");
        File.WriteAllText(input, "Hello viewer");
        var recipe = new Recipe { Sequence = [new RecipeStep { Command = "upper case" }], OutputDirectory = folder, OutputPathTemplate = "<Filename>_up.<Extension>" };
        var manager = new CloudPluginManager((_, e) => throw e, ValberaServiceProvider.Current.HttpClientFactory, server.Urls.First() + "/meta");
        var solution = new Solution(new FileInputCollection([new FileInput(input, "txt")]), await manager.GetBlueprintAsync(recipe, ["txt"], null), recipe, null);

        var window = Assert.IsType<App>(Application.Current).OpenMainWindow();
        var jobs = new JobsViewModel(window.ViewModel!);
        // The runner as the executor's factory makes it, with the activation id the activation check would have given.
        var runner = (JobsRunner)Activator.CreateInstance(typeof(JobsRunner), BindingFlags.NonPublic | BindingFlags.Instance, null,
            [jobs, solution, RecipeExecutorFactory.GetPluginLogger(), new NoActivation(), null, null, null, null, null, null], null)!;

        var job = await runner._CreateJob(solution.Jobs[0], 0, solution.SessionId);
        var view = new JobsView { ViewModel = jobs };
        var host = new Window { Content = view, Width = 1000, Height = 600 };
        host.Show();

        var request = job.SkillRequest;
        SkillResult result = null;
        job.ViewModel.State = JobStates.InProgress;
        for (var i = 0; i < AbstractRunner._Steps(job).Length; i++)
        {
            (request, var skill) = await runner._PrepareStep(job, i, request, result);
            result = await runner._RunStep(job, i, request, skill);
        }
        await runner._SaveJob(job, request, result, [], new Stopwatch());

        var output = Path.Combine(folder, "notes_up.txt");
        Assert.Equal("HELLO VIEWER", File.ReadAllText(output));
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (jobs.JobsDone == 0 && DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Assert.Equal(1, jobs.JobsFinished);
        Assert.True(jobs.IsJobsFinished);
        Dispatcher.UIThread.RunJobs();
        host.UpdateLayout();

        // The row: its input, its status, and its output's show command (the output listing's show button).
        var texts = host.GetVisualDescendants().OfType<TextBlock>().Select(e => e.Text).ToList();
        Assert.Contains("notes.txt", texts);
        Assert.Contains("Done", texts);
        var file = Assert.Single(jobs.Jobs[0].OutputFileSource.Items);
        Assert.Equal(output, file.FullName);
        Assert.True(file.CanShowButton);
        ViewerWindow? viewer = null;
        using (Window.WindowOpenedEvent.AddClassHandler<ViewerWindow>((w, _) => viewer = w))
            file.ShowCommand!.Execute(file).Subscribe();

        Assert.NotNull(viewer);
        Assert.Equal(output, viewer.ViewModel!.Current!.Path);
        viewer.Close();
        host.Close();
        window.Close();
    }

    /// <summary>No activation: the run starts past the activation check, so its requests carry an empty id.</summary>
    private sealed class NoActivation : IActivationService
    {
        public string FingerPrint => "";
        public Subject<Activation> WhenCurrent { get; } = new();
        public Activation Current => null;
        public bool IsActivated => false;
        public bool IsAnonymous => false;
        public bool IsSubscriber => false;
        public Guid? CurrentId => Guid.Empty;
        public Task<Activation> EnsureActivationAsync(bool verify) => throw new NotSupportedException();
        public Task<Activation> RequestAnonymousAsync() => throw new NotSupportedException();
        public Task<Activation> VerifyAsync(Guid? activationId = null) => throw new NotSupportedException();
        public Task<Activation> UnregisterAsync() => throw new NotSupportedException();
        public void ResetActivation() => throw new NotSupportedException();
    }
}
