/*
 * Produces preview output for one recipe step, file input and parameter model, either through
 * RequestPreviewUpdate with a callback or awaited through GetPreviewSourceAsync; Abort is the
 * third entry point.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Valbera.Core;
using Valbera.Core.Plugins.Manifests;
using Valbera.Integration;
using Valbera.Integration.Preview;
using Valbera.ViewModels.Main.RecipeEditor.Steps;

namespace Valbera.ViewModels.Main.RecipeEditor.Previews;

public interface IPreviewController {
    PreviewViewModel Model { get; }
    /// <summary>
    /// Preview size is passed as a delegate, so it is read when the implementation calls it rather
    /// than fixed at the call.
    /// </summary>
    void RequestPreviewUpdate(RecipeStepController stepController, FileInput fileInput, ParameterModel parameterModel, Func<Size> previewSize, bool force,
        Action<object?> invokePostUpdate, CancellationToken ct);
    /// <summary>
    /// The result pairs a preview source, which may be null, with a flag telling whether it was
    /// updated.
    /// </summary>
    Task<(object? Source, bool Updated)> GetPreviewSourceAsync(RecipeStepController stepController,
        FileInput fileInput, ParameterModel parameterModel, Func<Size> previewSize, bool force, bool mutate, CancellationToken ct);
    void Abort();
}
