using Avalonia.Controls;
using Avalonia.Threading;
using Valbera.ViewModels.Main;

namespace Valbera.ViewModels.Main.RecipeEditor;

public class RecipeParserProgress : PromptProgress
{
	/// <summary>
	/// Progress is timed from an average of about 16.3 seconds, whatever the prompt's length.
	/// </summary>
	public RecipeParserProgress(string prompt) : base(prompt, coefficient: 0, intercept: 16.3244)
	{
		
	}
}
