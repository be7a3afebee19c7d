/*
 * Exercises the plugin pipeline end to end. Each test either writes inputs into a private temp
 * folder or parses strings directly, then asserts what the plugin manager, path templates, set
 * expressions and expression evaluator produce. LoadAsync is the shared path: it writes PluginXml
 * to disk and passes that path to LocalPluginManager. It then asks for a blueprint for a one-step
 * recipe and the given file types. xUnit builds a new instance for each test, so every test gets
 * its own folder, and Dispose removes it.
 */
using System.Xml.Linq;
using Valbera.Core;
using Valbera.Core.PathTemplates;
using Valbera.Core.Plugins;
using Valbera.Core.Plugins.Manifests;
using Valbera.Core.Plugins.Manifests.AcceptFilters;
using Valbera.Core.Plugins.Manifests.AcceptFilters.Sets;
using Valbera.Core.Plugins.Manifests.Parameters;
using Valbera.Core.Plugins.Manifests.Parameters.Number;
using Valbera.Core.Recipes;
using Valbera.Integration;

namespace Valbera.Core.Plugins.Tests;

public class PluginTests : IDisposable
{
    /// <summary>
    /// The Or combines a FileType list with a set expression, so png, bmp and gif are accepted and
    /// tiff is not, because {gif, tiff} \ {tiff} leaves only gif. The Weight 10 and Model.Quality
    /// 80 reappear in the command-match test.
    /// </summary>
    private const string PluginXml = """
        <Plugin Id="Test.Images" Version="1.0.0" Category="Convert">
          <AssemblySkill Id="ImageToJpg" Produces="jpg">
            <Accepts>
              <Or>
                <FileType>png;bmp</FileType>
                <Set>{gif, tiff} \ {tiff}</Set>
              </Or>
            </Accepts>
            <Commands Weight="10">
              <ConvertPattern Extension="jpg" Model.Quality="80" />
            </Commands>
            <Parameters>
              <Number Id="Quality" Minimum="1" Maximum="100" DefaultValue="{InputCount * 10}" />
            </Parameters>
            <Action Type="Test.Images.ToJpg" />
          </AssemblySkill>
        </Plugin>
        """;

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, which keeps folders of concurrent test
    /// instances apart.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "valbera-plugins-" + Guid.NewGuid().ToString("N"));

    public PluginTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Parameters stay null, as in Recipe.FromCommand.
    /// </summary>
    private static Recipe RecipeOf(string command) => new() { Sequence = [new RecipeStep { Command = command }] };

    private async Task<Blueprint> LoadAsync(string command, params string[] fileTypes)
    {
        var path = Path.Combine(_folder, "blueprint.xml");
        File.WriteAllText(path, PluginXml);
        var errors = new List<Exception>();
        // Errors reported through the callback are collected so that Assert.Empty fails the test
        // instead of letting them pass silently.
        var manager = new LocalPluginManager((_, e) => errors.Add(e), null, path);
        var blueprint = await manager.GetBlueprintAsync(RecipeOf(command), fileTypes, null);
        Assert.Empty(errors);
        return blueprint;
    }

    [Fact]
    public async Task ManifestLoadsThroughLocalPluginManagerAndItsAcceptFilterChoosesFiles()
    {
        var blueprint = await LoadAsync("convert to jpg", "png");

        // FullId joins the plugin Id and the skill Id with a dot, "Test.Images" plus "ImageToJpg".
        var alternative = Assert.Single(blueprint.GetPlatformAlternatives());
        Assert.Equal("Test.Images.ImageToJpg", alternative.FullId);
        var manifest = Assert.IsType<AssemblySkillManifest>(blueprint.GetManifest(alternative.FullId));
        Assert.True(manifest.AcceptsFileType("png"));
        Assert.True(manifest.AcceptsFileType("gif"));
        // tiff is removed by the set difference, and mp3 matches neither branch of the Or.
        Assert.False(manifest.AcceptsFileType("tiff"));
        Assert.False(manifest.AcceptsFileType("mp3"));
        Assert.True(blueprint.CanHandleFileType("bmp"));
        Assert.False(blueprint.CanHandleFileType("mp3"));
    }

    [Fact]
    public async Task SkillThatRejectsTheFilesLeavesNoAlternativeAndUnknownCommandIsInvalid()
    {
        var rejected = await LoadAsync("convert to jpg", "mp3");
        Assert.Empty(rejected.GetPlatformAlternatives());
        // NoAlternatives builds the exception without throwing it, and the test checks that it is
        // flagged as a rejection by the accept filters.
        Assert.True(BlueprintException.NoAlternatives(rejected.Recipe, ["mp3"], rejected).NoSkillAccepts);

        // An unmatched command throws, unlike the mp3 case above, which returns a blueprint with
        // no alternatives.
        var unknown = await Assert.ThrowsAsync<BlueprintException>(() => LoadAsync("sing a song", "png"));
        Assert.Equal(BlueprintExceptionType.InvalidCommand, unknown.Type);
    }

    [Fact]
    public async Task ConvertPatternMatchesACommandAndFillsItsParameters()
    {
        // "png to jpg" is read as "convert to jpg".
        var blueprint = await LoadAsync("png to jpg", "png");
        var alternative = Assert.Single(blueprint.GetPlatformAlternatives());

        // Options carry the Extension attribute and Model.Quality under the key "Quality", both as
        // strings, and GetParameterModel turns "80" into the number 80.
        Assert.Equal("convert to jpg", alternative.CommandMatch.Match);
        Assert.Equal(10, alternative.CommandMatch.Weight);
        Assert.Equal("jpg", alternative.CommandMatch.Options["Extension"]);
        Assert.Equal("80", alternative.CommandMatch.Options["Quality"]);

        var manifest = blueprint.GetManifest(alternative.FullId);
        // The pattern fixes the extension to jpg, so a png target does not match.
        Assert.Null(manifest.GetCommandMatch("convert to png", null));
        var model = new RecipeStep { Command = "convert to jpg" }.GetParameterModel(manifest.GetParameters(), alternative.CommandMatch.Options);
        Assert.Equal(80d, Convert.ToDouble(model.Dictionary["Quality"]));
    }

    [Fact]
    public void ParameterDefaultIsAnExpressionOverTheInputs()
    {
        var parameter = (NumberParameter)new ParameterFactory().Create(XElement.Parse("""<Number Id="Quality" DefaultValue="{InputCount * 10}" />"""), 0);
        // With 3 inputs the default {InputCount * 10} gives 30.
        parameter.Reset(new ParameterModel(), ["png"], 3);
        Assert.Equal(30, parameter.Value);
    }

    [Fact]
    public async Task PathTemplateRendersAnOutputNameFromTheFile()
    {
        var input = Path.Combine(_folder, "holiday photo.png");
        File.WriteAllText(input, "x");
        // Trace: "holiday photo" becomes "holiday-photo" and then "HOLIDAY-PHOTO"; the first three
        // characters of abcdef give "abc"; Order 1 with format "00" renders as "02", so the
        // rendered order is one-based; the extension is "jpg".
        var template = new PathTemplateParser().Parse("""<Case type="upper"><Replace old=" " new="-"><Filename></Replace></Case>_<Substring start="0" length="3"><Literal>abcdef</Literal></Substring>_<Order format="00">.<Extension>""");

        var name = await template.Render(new RenderContext { InputFile = input, Order = 1, Extension = "jpg", ParameterModel = new ParameterModel() });

        Assert.Equal("HOLIDAY-PHOTO_abc_02.jpg", name);
    }

    [Fact]
    public async Task PathTemplateClosesAnUnclosedTagThatFollowsASelfClosingOne()
    {
        var template = new PathTemplateParser().Parse("<Filename/>_<Extension>");

        // notes.txt is never written, so this render works from the path alone.
        var name = await template.Render(new RenderContext { InputFile = Path.Combine(_folder, "notes.txt"), Extension = "md", ParameterModel = new ParameterModel() });

        Assert.Equal("notes_md", name);
    }

    [Fact]
    public async Task PathTemplateWithoutOrderNumbersForcedOutputs()
    {
        var input = Path.Combine(_folder, "scan.pdf");
        var template = new PathTemplateParser().Parse("{Filename}.<Extension>");

        // The template has no Order tag, so ForceOrder appends "_" and Order plus one, "_3",
        // before the extension.
        var name = await template.Render(new RenderContext { InputFile = input, Order = 2, ForceOrder = true, Extension = "png", ParameterModel = new ParameterModel() });

        Assert.Equal("scan_3.png", name);
    }

    [Fact]
    public void SetsExpressionEvaluates()
    {
        // Trace: {png, jpg, gif} + bmp adds bmp, \ {gif} drops gif, and & !{svg} keeps the rest
        // because svg is absent, leaving png, jpg and bmp.
        Assert.True(AcceptFilterSetsParser.Instance.TryParse(new StringReader("({png, jpg, gif} + bmp) \\ {gif} & !{svg}"), out var expression, out _));

        Assert.Equal(new HashSet<string> { "png", "jpg", "bmp" }, expression.Evaluate("Test", null));

        // An unclosed set fails to parse and must report a non-empty error message.
        Assert.False(AcceptFilterSetsParser.Instance.TryParse(new StringReader("{png, "), out _, out var error));
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Fact]
    public void MultiParseExpressionEvaluates()
    {
        var model = new ParameterModel(new Dictionary<string, object> { ["Quality"] = 80d });
        var evaluator = new ExpressionEvaluator(model, ["png"], 2);

        // Quality is 80, which is above 50, and InputCount is the 2 passed to the constructor.
        Assert.True(evaluator.Eval<bool>("Quality > 50 && InputCount == 2"));
        Assert.True(evaluator.Eval<bool>("InputType('png')"));
        Assert.False(evaluator.Eval<bool>("InputType('jpg')"));
        // A braced expression still counts as one when it has surrounding whitespace.
        Assert.True(ExpressionEvaluator.IsExpression(" {Quality} "));
    }
}
