/*
 * Exception that carries recipe parser service error details: log id, error kind, command, prompt,
 * output file type and options, all taken from the constructor.
 */
using System;
using Valbera.Core.Annotations;

namespace Valbera.Core.Recipes;

public class RecipeParserServiceException : Exception
{
    public string LogId { get; }

    public RecipeParserServiceExceptionType Type { get; set; }

    public string Command { get; set; }

    public string Prompt { get; set; }

    public string OutputFileTypeId { get; set; }

    public string[] Options { get; set; }

    public RecipeParserServiceException([CanBeNull] string message,
        string logId, string errorType, string command, string prompt, string outputFileTypeId, string[] options) : base(message)
    {
        LogId = logId;
        // The error name is parsed case-sensitively, and a number string also parses; null or an
        // unknown name becomes Undefined.
        Type = Enum.TryParse<RecipeParserServiceExceptionType>(errorType, out RecipeParserServiceExceptionType res) ? res : RecipeParserServiceExceptionType.Undefined;
        Command = command;
        Prompt = prompt;
        OutputFileTypeId = outputFileTypeId;
        Options = options;
    }
}
