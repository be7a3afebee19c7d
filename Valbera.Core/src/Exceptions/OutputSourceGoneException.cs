namespace Valbera.Core.Exceptions
{
    /// <summary>
    /// Raised when the file an output is saved from is no longer there: an input that was to be
    /// copied, or the skill's temporary output that was to be moved.
    /// </summary>
    public class OutputSourceGoneException : IOException
    {
        private OutputSourceGoneException(string message, string path)
            : base(message)
        {
            Path = path;
        }

        public string Path { get; }

        public static OutputSourceGoneException Input(string path)
            => new($"Could not save the output: the input file \"{path}\" is gone; it might have been moved, renamed or deleted.", path);

        public static OutputSourceGoneException TempOutput(string path)
            => new($"Could not save the output: the converted file \"{System.IO.Path.GetFileName(path)}\" was removed from the temporary folder before it could be saved.", path);
    }
}
