/*
 * Runs a skill on a remote service while handing validation, defaults, resource preparation and
 * cost queries to the wrapped local skill. Run sends only the first input. Init returns an upload
 * URI and a process id, the file is uploaded, and status is then polled once per second until the
 * job finishes or fails. A finished result is downloaded, the remote process is deleted, and the
 * file is either unpacked into one output per zip entry or renamed after the input. A cancellation
 * seen during upload, polling or download deletes the remote process and returns an aborted
 * result.
 */
using System.IO.Compression;
using Valbera.Integration;
using Valbera.API;
using Valbera.Core.Plugins;
using Valbera.Integration.Exceptions;
using Valbera.Integration.Meta;
using Valbera.Integration.Utils;
using Valbera.Utils;
using Microsoft.Extensions.FileSystemGlobbing;
using Polly;

namespace Valbera.Core.Plugins;

public class CloudSkill : AbstractAssemblySkill
{
    public AbstractSkill UnderlyingSkill { get; }

    public CloudSkill(AbstractSkill underlyingSkill)
    {
        UnderlyingSkill = underlyingSkill;
    }

    public override async Task<List<ParameterValidationError>> Validate(ParameterModel model, IEnumerable<FileInput> inputFiles)
    {
        return await UnderlyingSkill.Validate(model, inputFiles);
    }

    public override async Task PrepareDefaults(ParameterModel model, IEnumerable<FileInput> inputFiles)
    {
        await UnderlyingSkill.PrepareDefaults(model, inputFiles);
    }

    public override async Task PrepareResources(CancellationToken ct, IProgress<int> progress)
    {
        await UnderlyingSkill.PrepareResources(ct, progress);
    }

    public override bool HasPreview()
    {
        return false;
    }

    public override async Task<ConsumptionMeasurement> GetConsumptionUnits(FileInput inputFile, ParameterModel model, CancellationToken ct)
    {
        return await UnderlyingSkill.GetConsumptionUnits(inputFile, model, ct);
    }

    public override async Task<double> GetCreditMultiplier(ParameterModel model, CancellationToken ct)
    {
        return await UnderlyingSkill.GetCreditMultiplier(model, ct);
    }

    public override async Task<SkillResult> Run(SkillRequest request, IRunArguments runArguments)
    {
        // Only the first input is processed, and any further inputs are ignored.
        var inputFile = request.Input.First();
        var fileInputMimeType = inputFile.MimeType;
        var fileInputPath = await inputFile.GetContentPathAsync();

        var service = new ValberaApiService();

        InitResponse? initResponse;
        // Both formats start as the input's type. The output format is replaced by the model's
        // Extension when reading it succeeds; if the read throws, the output format stays the same
        // as the input format.
        var inputFormat = request.Input.First().FileTypeId;
        var outputFormat = request.Input.First().FileTypeId;
        try
        {
            outputFormat = request.Model.Extension;
        }
        catch (Exception e) { }
        // Normalises values such as " .PDF" to "pdf" for both formats.
        outputFormat = outputFormat.ToLower().Trim().Trim('.');
        inputFormat = inputFormat.ToLower().Trim().Trim('.');

        // The model is cloned, so removing Extension leaves the request's own model unchanged. The
        // extension already travels to Init as outputFormat.
        var parametersClone = ((DynamicDictionary)request.Model.Clone()).Dictionary;
        parametersClone.Remove("Extension");
        initResponse = await service.Init(request.ClientVersion, request.SkillId, inputFormat, outputFormat, request.ActivationId, request.SessionId, request.NodeId, runArguments.CancellationTokenSource.Token, parametersClone);
        // Init has no process to delete here, so the run just returns aborted.
        if (runArguments.CancellationTokenSource.IsCancellationRequested)
        {
            return SkillResult.CreateAbortedResult();
        }
        try
        {
            using var inputStream = File.OpenRead(fileInputPath);
            await AzureStorageUtils.Upload(initResponse.UploadUri, fileInputMimeType, inputStream, runArguments.Progress.Report, runArguments.CancellationTokenSource.Token);
        }
        catch (OperationCanceledException e)
        {
            // CancellationToken.None is used because the run's token is already cancelled and
            // would stop the delete call too.
            await service.Delete(initResponse.ProcessId, CancellationToken.None);
            return SkillResult.CreateAbortedResult();
        }
        // Upload progress shares the same reporter, so it is reset to 0 before the service's
        // processing percent takes over.
        runArguments.Progress.Report(0);

        while (true)
        {
            // Check if the user cancelled
            if (runArguments.CancellationTokenSource.IsCancellationRequested)
            {
                await service.Delete(initResponse.ProcessId, CancellationToken.None);
                return SkillResult.CreateAbortedResult();
            }

            // The policy is rebuilt on every poll, so each status call gets its own three retries,
            // waiting 2, 4 and then 6 seconds. Only errors that NetworkErrors judges transient are
            // retried; any other error ends the run.
            var policy = Policy
                .Handle<Exception>(e => NetworkErrors.IsTransientNetworkError(e, runArguments.CancellationTokenSource.Token))
                .WaitAndRetryAsync(3, i => TimeSpan.FromSeconds(2 * i));
            var isDoneResponse =
                await policy.ExecuteAsync(
                    (token) => service.Status(initResponse.ProcessId, token),
                    runArguments.CancellationTokenSource.Token);

            runArguments.Progress.Report(isDoneResponse.Percent);

            if (isDoneResponse.Status == StatusValue.Failed)
            {
                // A Failed status ends the run with an exception rather than an aborted result.
                throw FailureFor(isDoneResponse, fileInputPath);
            }

            if (isDoneResponse.Status == StatusValue.Finished)
            {
                var outputUri = isDoneResponse.DownloadUri;

                var outputDownloadPath = IntegrationUtils.GetTempFilePath(outputFormat);
                try
                {
                    await AzureStorageUtils.Download(outputUri, outputDownloadPath, runArguments.Progress.Report, runArguments.CancellationTokenSource.Token);
                }
                catch (OperationCanceledException e)
                {
                    await service.Delete(initResponse.ProcessId, CancellationToken.None);
                    return SkillResult.CreateAbortedResult();
                }

                // The remote process is deleted once the download succeeds, before any local
                // unpacking or renaming.
                await service.Delete(initResponse.ProcessId, CancellationToken.None);
                if (ShouldUnpack(outputDownloadPath, outputFormat))
                {
                    var result = new SkillResult() {Output = []};
                    using var archive = System.IO.Compression.ZipFile.OpenRead(outputDownloadPath);
                    var fileCount = 0;
                    foreach (var entry in archive.Entries)
                    {
                        // Each entry gets its own temporary path with the output format's
                        // extension, and entry names are not kept.
                        var entryTempPath = IntegrationUtils.GetTempFilePath(outputFormat);
                        entry.ExtractToFile(entryTempPath);
                        result.Output.Add(new FileOutput(entryTempPath)
                        {
                            KeepFileName = false,
                            ForceOrder = true
                        });
                        fileCount++;
                    }

                    return result;
                }
                else
                {
                    // The output is named after the input's base name with the output extension.
                    // For example, "scan.tiff" with output "pdf" becomes "scan.pdf".
                    var filename = Path.GetFileNameWithoutExtension(fileInputPath) + '.' + outputFormat;
                    
                    var path = Path.Combine(Path.GetDirectoryName(outputDownloadPath)!, filename);
                    // If that name is already taken in the download directory, the file goes to a
                    // fresh workspace path instead.
                    if (File.Exists(path))
                    {
                        path = Path.Combine(IntegrationUtils.GetTempWorkspacePath(), filename);
                    }
                    File.Move(outputDownloadPath, path);
                    return new SkillResult()
                    {
                        Output = new List<FileOutput>()
                        {
                            new FileOutput(path)
                        }
                    };
                }
            }

            // The delay takes no token, so a cancellation is only noticed at the start of the next
            // loop.
            await Task.Delay(1000);
        }
    }

    /// <summary>
    /// Only the failure kind "vendorRejected" becomes a CorruptedFileException. It wraps the
    /// CloudException, carries the input file when a path is given, and uses the service's trimmed
    /// message or a default one. Any other kind is returned as the bare CloudException.
    /// </summary>
    internal static Exception FailureFor(StatusResponse status, string? inputPath)
    {
        var cloudException = new CloudException(status.Message, status.ProcessId);
        if (status.FailureKind != "vendorRejected")
        {
            return cloudException;
        }

        return new CorruptedFileException(
            ex: cloudException,
            file: inputPath is null ? null : new FileInfo(inputPath),
            string.IsNullOrWhiteSpace(status.Message)
                ? "The conversion service could not read this file. It might be damaged or in a format it does not support."
                : $"The conversion service could not read this file: {status.Message.Trim()}"
        );
    }

    /// <summary>
    /// A zip download is unpacked unless the requested format is itself registered as zip-based, in
    /// which case the archive is the deliverable. A format missing from FileTypes counts as not
    /// zip-based.
    /// </summary>
    private bool ShouldUnpack(string path, string outputFormat)
    {
        var zip = FileUtils.IsZip(path);
        var forcedExtracted = FileTypes.List.Value.ContainsKey(outputFormat) &&
                              FileTypes.List.Value[outputFormat].IsZip;

        return zip && !forcedExtracted;
    }
}
