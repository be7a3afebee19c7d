/*
 * Hosts the meta routes on a loopback port with middleware that answers every /meta/skills request
 * with 503. SkillCatalog then has to build its result from the category list. The test checks that
 * the result is marked as fallback and the order of the commands it lists.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using StandInServer;
using Valbera.Core.Agents;

/// <summary>
/// SkillCatalog when Meta's skills route gives no answer: the category list stands in for it.
/// </summary>
public class SkillCatalogTests
{
    /// <summary>
    /// Three png skills in three categories; the expected result lists only "resize" and "convert
    /// to jpg", not "view".
    /// </summary>
    private const string Plugin = """
        <Plugin Id="Test.Images" Version="1.0.0" Category="Convert">
          <AssemblySkill Id="ImageToJpg">
            <Accepts><FileType>png</FileType></Accepts>
            <Commands><ConvertPattern Extension="jpg" /></Commands>
            <Action Type="Test.Images.ToJpg" />
          </AssemblySkill>
          <AssemblySkill Id="Viewer" Category="Show">
            <Accepts><FileType>png</FileType></Accepts>
            <Commands><Command>view</Command></Commands>
            <Action Type="Test.Images.View" />
          </AssemblySkill>
          <AssemblySkill Id="Resize" Category="Edit">
            <Accepts><FileType>png</FileType></Accepts>
            <Commands><Command>resize</Command></Commands>
            <Action Type="Test.Images.Resize" />
          </AssemblySkill>
        </Plugin>
        """;

    [Fact]
    public async Task WithoutASkillsAnswerTheCategoryListGivesTheCommandsConversionsLast()
    {
        var manifests = Directory.CreateTempSubdirectory("valbera-meta-").FullName;
        File.WriteAllText(Path.Combine(manifests, "images.xml"), Plugin);
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = builder.Build();
        // Meta's skills route is down; the rest of the service answers.
        server.Use((context, next) => context.Request.Path.StartsWithSegments("/meta/skills")
            ? Results.StatusCode(503).ExecuteAsync(context)
            : next(context));
        server.MapGroup("meta").MapMetaRoutes(manifests);
        await server.StartAsync();
        try
        {
            using var http = new HttpClient();
            // The delegate throws if called; the HttpClient is shared through the factory lambda
            // and disposed at the end of the try.
            var catalog = new SkillCatalog(() => http, server.Urls.First() + "/meta/", (_, _, _, _) => throw new InvalidOperationException(), null);

            // The file type is given upper-case and with a dot, yet it matches the manifest's
            // "png".
            var result = await catalog.ForFilesAsync([".PNG"], "en", CancellationToken.None);

            Assert.Equal(SkillCatalog.SourceFallback, result.Source);
            // The edit command comes first and the conversion last.
            Assert.Equal(["resize", "convert to jpg"], result.Commands.Select(c => c.Command));
            // The conversion's target type is taken from ConvertPattern's Extension.
            Assert.Equal("jpg", result.Commands[1].ToFileType);
        }
        finally
        {
            Directory.Delete(manifests, true);
        }
    }
}
