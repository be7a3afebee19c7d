/*
 * Holds a URL and a file extension, both fixed at construction.
 */
namespace Valbera.Integration
{
    public class UrlFileInput
    {
        public UrlFileInput(string url, string extension)
        {
            Url = url;
            Extension = extension;
        }

        public string Extension { get; }

        public string Url { get; }
    }
}
