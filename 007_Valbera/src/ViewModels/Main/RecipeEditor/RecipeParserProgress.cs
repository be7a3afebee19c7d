using Avalonia.Controls;
using Avalonia.Threading;
using Valbera.ViewModels.Main;

namespace Valbera.ViewModels.Main.RecipeEditor;

public class RecipeParserProgress : PromptProgress
{
	/// <summary>
	/// Progress is timed from an average of about 16.3 seconds with a small spread.
	/// </summary>
	public RecipeParserProgress(string prompt) : base(prompt, avgSeconds: 16.3244, stdDevSeconds: 0.3315)
	{
		
	}
}
