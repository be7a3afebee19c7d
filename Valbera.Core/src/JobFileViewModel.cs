/*
 * Holds one input file together with an optional tag; both are set by the constructor and stay
 * settable.
 */
using System.IO;
using Valbera.Core.Properties;

namespace Valbera.Core
{
    public class JobFileViewModel
    {
        public JobFileViewModel(FileInfo fileInfo, string tag = null)
        {
            FileInfo = fileInfo;
            Tag = tag;
        }

        public FileInfo FileInfo { get; set; }
        
        public string Tag { get; set; }
    }
}
