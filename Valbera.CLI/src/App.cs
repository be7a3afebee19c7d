namespace Valbera.CLI;

/// <summary>
/// The conversion as the service provider puts it together: the controller runs the recipe, and under
/// --json its result is the one document on stdout.
/// </summary>
public sealed class App
{
    private readonly CliController _controller;
    private readonly CliArguments _arguments;

    public App(CliController controller, CliArguments arguments)
    {
        _controller = controller;
        _arguments = arguments;
    }

    public async Task<int> RunAsync(CancellationToken ct)
    {
        var exitCode = await _controller.RunAsync(ct);

        if (_arguments.Json)
        {
            CliConsole.WriteDocument(_controller.Result);
        }

        return exitCode;
    }
}
