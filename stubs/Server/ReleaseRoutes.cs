// Stand-in for Valbera's release feed ({ReleaseUrl}/releases/...); it is not the real feed. It offers one
// release for every platform (version from the setting Release:Version, 99.0.0.0 unless set) and serves
// an installer-shaped file for it with a detached .sig. The signing key is made for the stand-in when
// it starts, so the public key Valbera ships does not accept its signatures.
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace StandInServer;

public static class ReleaseRoutes
{
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>The stand-in's public key, as ReleaseSignature lists keys (SubjectPublicKeyInfo, base64).</summary>
    public static string PublicKey { get; } = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());

    private static readonly string[] Platforms = ["win-x64", "win-x86", "osx-x64", "osx-arm64", "linux-x64", "linux-arm64"];

    public static void MapReleaseRoutes(this IEndpointRouteBuilder app, string version = null)
    {
        string Version(HttpContext context) =>
            version ?? context.RequestServices.GetService<IConfiguration>()?["Release:Version"] ?? "99.0.0.0";

        app.MapGet("releases/latest-production.xml", (HttpContext context) =>
        {
            var v = Version(context);
            var here = $"{context.Request.Scheme}://{context.Request.Host}{context.Request.PathBase}{context.Request.Path}";
            var files = here[..here.LastIndexOf('/')] + "/files";
            var feed = new XElement("releases", Platforms.Select(p => new XElement("url",
                new XAttribute("architecture", p), new XAttribute("version", v), $"{files}/{InstallerName(p, v)}")));
            return Results.Text(feed.ToString(), "application/xml");
        });

        app.MapGet("releases/files/{name}", (string name, HttpContext context) =>
        {
            var signature = name.EndsWith(".sig");
            var installer = signature ? name[..^4] : name;
            var v = Version(context);
            if (!Platforms.Any(p => InstallerName(p, v) == installer))
                return Results.NotFound();
            var bytes = Installer(installer, v);
            return Results.Bytes(signature ? Key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence) : bytes,
                "application/octet-stream");
        });
    }

    private static string InstallerName(string platform, string version) => platform switch
    {
        _ when platform.StartsWith("win") => $"Valbera-{version}-{platform}.exe",
        _ when platform.StartsWith("osx") => $"Valbera-{version}-{platform}.pkg",
        _ => $"Valbera-{version}-{platform}.AppImage"
    };

    /// <summary>A file with the magic bytes of the installer kind its name says, and a line saying what it is.</summary>
    public static byte[] Installer(string name, string version)
    {
        var magic = Path.GetExtension(name) switch { ".exe" => "MZ", ".pkg" => "xar!", _ => "\u007FELF" };
        return Encoding.ASCII.GetBytes($"{magic}\nValbera {version} installer (release feed stand-in)\n");
    }
}
