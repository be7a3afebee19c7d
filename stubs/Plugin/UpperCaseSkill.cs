// Stand-in plugin, not a plugin of the real feed: it gives the runner one assembly skill to download,
// load and run. The stand-in server's plugin feed serves it as the package Valbera.Plugin.Text.
using System.Text;
using Valbera.Integration;
using Valbera.Integration.Exceptions;

namespace Valbera.Plugin.Text;

/// <summary>
/// Writes each text input in upper case, under the extension the Extension parameter names (the
/// input's own when none is set). An input that is not UTF-8 text fails the run.
/// </summary>
public class UpperCaseSkill : AbstractAssemblySkill
{
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

    public override async Task<SkillResult> Run(SkillRequest request, IRunArguments runArguments)
    {
        var ct = runArguments.CancellationTokenSource.Token;
        ParameterModel model = request.Model;
        var extension = model?.Value<object>("Extension")?.ToString().TrimStart('.');
        var result = new SkillResult { Model = model };

        for (var i = 0; i < request.Input.Count; i++)
        {
            var input = request.Input[i];
            var path = await input.GetContentPathAsync();
            var bytes = await File.ReadAllBytesAsync(path, ct);

            string text;
            try
            {
                text = StrictUtf8.GetString(bytes);
            }
            catch (DecoderFallbackException e)
            {
                throw new SkillException($"'{Path.GetFileName(input.OriginalPath ?? path)}' is not UTF-8 text.") { FilePath = path, Details = e.Message };
            }

            if (text.Contains('\0'))
                throw new SkillException($"'{Path.GetFileName(input.OriginalPath ?? path)}' is not text.") { FilePath = path };

            var outputExtension = string.IsNullOrEmpty(extension) ? input.Extension : extension;
            var outputPath = IntegrationUtils.GetTempFilePath(outputExtension);
            await File.WriteAllTextAsync(outputPath, text.ToUpperInvariant(), StrictUtf8, ct);
            result.Output.Add(new FileOutput(outputPath, outputExtension) { KeepFileName = false });
            runArguments.Progress?.Report((i + 1) * 100 / request.Input.Count);
        }

        return result;
    }
}
