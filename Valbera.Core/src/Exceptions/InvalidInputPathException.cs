namespace Valbera.Core.Exceptions
{
    /// <summary>
    /// Raised when a path or pattern given as input cannot be used, with the reason as message.
    /// </summary>
    public class InvalidInputPathException : Exception
    {
        public InvalidInputPathException(string path, string message, Exception innerException = null)
            : base(message, innerException)
        {
            Path = path;
        }

        public string Path { get; }
    }
}
