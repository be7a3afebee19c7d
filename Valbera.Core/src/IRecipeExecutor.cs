/*
 * Executor contract: InitAsync takes a recipe, file inputs and a cancellation source, RunAsync
 * runs with a token, and Runner is settable.
 */
using System.Threading;
using System.Threading.Tasks;
using Valbera.Core.Recipes;
using Valbera.Integration;

namespace Valbera.Core;

public interface IRecipeExecutor
{
    Task InitAsync(Recipe recipe, FileInput[] fileInputs, CancellationTokenSource cts);
    AbstractRunner Runner { get; set; }
    Task RunAsync(CancellationToken ct);
}
