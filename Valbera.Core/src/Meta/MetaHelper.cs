namespace Valbera.Core.Meta
{
    public static class MetaHelper
    {
        /// <summary>
        /// The verb of a command: its first word with a capital, as "Convert" for "convert to pdf";
        /// "Run" when there is no command.
        /// </summary>
        public static string Verb(string command)
        {
            var words = command.SplitToWords();
            if (words.Length == 0)
            {
                return "Run";
            }

            // An '@' command names a skill, not an action.
            return words[0].TrimStart('@').FirstCharToUpper();
        }
    }
}
