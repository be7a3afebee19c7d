/*
 * Runs a command, or one given skill, without a loading display over file paths and returns the
 * job results. Each call builds a fresh background executor and a recipe from the command,
 * subcommand and parameters. It turns the paths into file inputs without standard input, then
 * calls InitAsync and RunAsync in that order.
 */
using Valbera.Core;
using Valbera.Core.Meta;
using Valbera.Integration.Meta.FileTypeDetector;
using Valbera.Core.Properties;
using Valbera.Core.Recipes;
using Valbera.Core.Utils;
using Valbera.Integration;
using Valbera.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Valbera.Core;

public class RecipeExecutorHelper : IRecipeExecutorHelper
{
	private readonly RecipeExecutorFactory _recipeExecutorFactory;

	public RecipeExecutorHelper(
		RecipeExecutorFactory recipeExecutorFactory)
	{
		_recipeExecutorFactory = recipeExecutorFactory;
	}

	public async Task<IJobResult[]> ExecuteCommandAsync(string command, string subcommand, string[] inputPaths, System.Threading.CancellationTokenSource cts, Dictionary<string, object> parameters = null, string outputDirectory = null, string outputPathTemplate = null)
	{
		// Delegates with a null skill id, leaving skill choice to the recipe built from the
		// command.
		return await ExecuteSkillAsync(command, subcommand, null, inputPaths, cts, parameters, outputDirectory, outputPathTemplate);
	}

	public async Task<IJobResult[]> ExecuteSkillAsync(string command, string subcommand, string skillId, string[] inputPaths, System.Threading.CancellationTokenSource cts, Dictionary<string, object> parameters = null, string outputDirectory = null, string outputPathTemplate = null)
	{
		var executor = _recipeExecutorFactory.CreateBackgroundExecutor();
		var recipe = Recipe.FromCommand(command, subcommand, parameters, skillId: skillId);
		var fileInputs = await GetFileInputs(inputPaths);

		// Without an explicit directory, output goes next to the first input path; an empty path
		// array throws here.
		recipe.OutputDirectory = outputDirectory ?? Path.GetDirectoryName(inputPaths[0]);
		if (outputPathTemplate != null)
		{
			recipe.OutputPathTemplate = outputPathTemplate;
		}
		await executor.InitAsync(recipe, fileInputs, cts);
		// Background executors build a DefaultRunner, so the throw below covers only runners from
		// other factories.
		if (executor.Runner is DefaultRunner runner)
		{
			await executor.RunAsync(cts.Token);

			return runner.JobResults.Cast<IJobResult>().ToArray();
		}
		throw new Exception("Runner is not DefaultRunner.");
	}

	private async Task<FileInput[]> GetFileInputs(string[] inputPaths)
	{
		var fileInputs = await FileInputFactory.CreateFileInputs(inputPaths, null, null, false, null, null);

		// Inputs detected as standard input are dropped, in line with the no-stdin assumption in
		// ValidateInputs.
		return fileInputs.Where(e => e.FileMatchType != FileTypeDetector.FileMatchType.StandardInput).ToArray();
	}
}
