using System.Text.RegularExpressions;

namespace Valbera.CLI;

/// <summary>Tidies a typed command (-c) before it is looked up.</summary>
public static class Spelling
{
    /// <summary>
    /// Trims the command, makes every run of blanks one space and turns typographic quotes and dashes
    /// into plain ones, as a shell or a word processor may have left them: "convert  to jpg " becomes
    /// "convert to jpg". Letter case is kept, since the part after ':' names a subcommand.
    /// </summary>
    public static string Adjust(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return command;
        }
        command = command.Replace('\u2018', '\'').Replace('\u2019', '\'').Replace('\u201C', '"').Replace('\u201D', '"')
            .Replace('\u2013', '-').Replace('\u2014', '-');
        return Regex.Replace(command.Trim(), @"\s+", " ");
    }
}
