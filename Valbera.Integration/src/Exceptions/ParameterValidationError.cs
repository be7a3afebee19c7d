/*
 * One validation failure: its text, the parameter it concerns and optionally the file.
 */
namespace Valbera.Integration.Exceptions
{
    using System.IO;

    public class ParameterValidationError
    {
        public string ErrorText { get; set; }

        public string ParameterName { get; set; }

        public FileInfo FileInfo { get; set; }
    }
}
