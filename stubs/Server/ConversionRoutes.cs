// Stand-in for the conversion service that runs cloud skills (ServiceEndpoints.ApiUrl); it is not the real
// service. It knows one conversion, text to upper case (as the stand-in plugin does it): a process is created,
// its input uploaded (PUT, as to a blob), converted as soon as it arrives, its output downloaded. An input that
// is not UTF-8 text fails the process as "vendorRejected". Processes live in memory until deleted.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Extensions;

namespace StandInServer;

public static class ConversionRoutes
{
    private sealed class Process
    {
        public string Status = "pending";
        public string OutputFormat;
        public byte[] Output;
        public string Message;
        public string FailureKind;
    }

    private static readonly ConcurrentDictionary<string, Process> Processes = new();

    public static void MapConversionRoutes(this IEndpointRouteBuilder app)
    {
        app.MapPost("v1/processes", async (HttpRequest request) =>
        {
            var body = await request.ReadFromJsonAsync<JsonObject>();
            var id = Guid.NewGuid().ToString("N");
            Processes[id] = new Process { OutputFormat = (string)body?["outputFormat"] ?? "txt" };
            return Results.Json(new { processId = id, uploadUri = new Uri(new Uri(request.GetDisplayUrl()), $"blobs/{id}/input") });
        });

        app.MapPut("v1/blobs/{id}/input", async (string id, HttpRequest request) =>
        {
            if (!Processes.TryGetValue(id, out var process))
                return Results.NotFound();

            using var memory = new MemoryStream();
            await request.Body.CopyToAsync(memory);
            Convert(process, memory.ToArray());
            return Results.Created();
        });

        app.MapGet("v1/processes/{id}", (string id, HttpRequest request) =>
            Processes.TryGetValue(id, out var process)
                ? Results.Json(new
                {
                    processId = id,
                    status = process.Status,
                    percent = process.Status == "finished" ? 100 : 0,
                    downloadUri = process.Output == null ? null : new Uri(new Uri(request.GetDisplayUrl()), $"../blobs/{id}/output"),
                    message = process.Message,
                    failureKind = process.FailureKind
                })
                : Results.NotFound());

        app.MapGet("v1/blobs/{id}/output", (string id) =>
            Processes.TryGetValue(id, out var process) && process.Output != null
                ? Results.File(process.Output, "application/octet-stream", "output." + process.OutputFormat)
                : Results.NotFound());

        app.MapDelete("v1/processes/{id}", (string id) => Processes.TryRemove(id, out _) ? Results.NoContent() : Results.NotFound());
    }

    private static void Convert(Process process, byte[] input)
    {
        try
        {
            var text = new UTF8Encoding(false, true).GetString(input);
            if (text.Contains('\0'))
                throw new DecoderFallbackException("The file holds NUL characters.");

            process.Output = new UTF8Encoding(false).GetBytes(text.ToUpperInvariant());
            process.Status = "finished";
        }
        catch (DecoderFallbackException)
        {
            process.Status = "failed";
            process.FailureKind = "vendorRejected";
            process.Message = "The file is not text.";
        }
    }
}
