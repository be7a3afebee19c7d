/*
 * Parses a prompt and file type ids for an activation into a Recipe, with cancellation. The
 * exception type enum names the categories of parse failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valbera.Core.Recipes;

public interface IRecipeParserService
{
    Task<Recipe> ParseAsync(string prompt, string[] fileTypeIds, Guid activationId, CancellationToken ct);
}

public enum RecipeParserServiceExceptionType
{
    Unknown,
    InvalidCommand,
    InvalidOutputFileType,
    InvalidPrompt,
    OpenAiError,
    Question,
    Undefined,
    UnrecognizedCommand,
    MalformedCommand
}
