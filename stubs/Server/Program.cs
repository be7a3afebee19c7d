// Stand-in server for Valbera's outside services; it is not the real service. It listens on loopback only
// (http://127.0.0.1:5080 unless --urls says otherwise). Each service adds its routes in its own file.
using StandInServer;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5080");

var app = builder.Build();

// Each service sits under the path its Resources URL names (LicenseUrl = http://127.0.0.1:5080/license/).
app.MapGroup("license").MapLicenseRoutes();
var manifests = builder.Configuration["manifests"] ?? MetaRoutes.DefaultManifestFolder;
app.MapGroup("meta").MapMetaRoutes(manifests);
app.MapGroup("search").MapSearchRoutes(manifests);
app.MapGroup("release").MapReleaseRoutes();
// ServiceEndpoints.NugetUrl = http://127.0.0.1:5080/nuget, CdnUrl = http://127.0.0.1:5080/cdn, ApiUrl = http://127.0.0.1:5080/api.
app.MapGroup("nuget").MapPluginFeedRoutes();
app.MapGroup("cdn").MapCdnRoutes();
app.MapGroup("api").MapConversionRoutes();
// The desktop app's internet check (VALBERA_INTERNET_CHECK_URL) asks the root with HEAD or GET.
app.MapMethods("/", ["GET", "HEAD"], () => Results.Ok());

app.Run();
