/*
 * Declares how named, versioned libraries are unpacked from x86 or x64 archive paths or downloaded
 * from URIs with cancellation and int progress, and how one resource is read as bytes or to a temp
 * path.
 */
namespace Valbera.Integration
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IResourceResolver
    {
        Task<string> UnpackResource(string libraryName, string version, string zipPathx86, string zipPathx64);

        Task<string> UnpackResource(string libraryName, string version, string zipPathx86, string zipPathx64 = null, bool isDll = false);

        Task<string> DownloadResource(string libraryName, string version, CancellationToken ct, IProgress<int> progress, Uri zipUrix86, Uri zipUrix64 = null, bool isDll = false);

        byte[] Resolve(string resourceName);

        Task<string> ResolveToTempPath(string resourceName);
    }
}
