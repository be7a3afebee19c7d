using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Splat;

namespace Valbera.Utils;

/// <summary>
/// Passes one string at a time between copies of the program over a named pipe: the running copy
/// listens (StartServer, ReceiveString), a second copy writes its arguments and exits.
/// </summary>
public class NamedPipeManager : IDisposable, IEnableLogger
{
    private readonly string _name;
    private readonly CancellationTokenSource _cancellation = new();

    public NamedPipeManager(string name)
    {
        _name = name;
    }

    /// <summary>
    /// Raised on a pool thread with each string a client wrote.
    /// </summary>
    public event Action<string>? ReceiveString;

    public void StartServer()
    {
        Task.Run(async () =>
        {
            while (!_cancellation.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(_name, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(_cancellation.Token);
                    using var reader = new StreamReader(server);
                    var text = await reader.ReadToEndAsync(_cancellation.Token);
                    ReceiveString?.Invoke(text);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception e)
                {
                    this.Log().Warn(e, "Named pipe read failed.");
                }
            }
        });
    }

    /// <summary>
    /// Writes the text to the listening copy; false when none answers within the timeout (ms).
    /// </summary>
    public bool Write(string text, int connectTimeout)
    {
        using var client = new NamedPipeClientStream(".", _name, PipeDirection.Out);
        try
        {
            client.Connect(connectTimeout);
        }
        catch (TimeoutException)
        {
            return false;
        }

        using var writer = new StreamWriter(client);
        writer.Write(text);
        writer.Flush();
        return true;
    }

    public void Dispose() => _cancellation.Cancel();
}
