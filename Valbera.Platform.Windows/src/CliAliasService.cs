using Valbera.Core;

namespace Valbera.Platform.Windows;

/// <summary>
/// Command-line aliases, kept by Core's <see cref="CliAliasManager"/> as .cmd files.
/// </summary>
public class CliAliasService : ICliAliasService
{
	public void AddAlias(string alias, string recipePath)
	{
		CliAliasManager.AddAlias(new CliAliasManager.CreateAliasParams { Alias = alias, RecipePath = recipePath });
	}

	public void RemoveAlias(string alias) => CliAliasManager.RemoveAlias(alias);

	public string[] GetAliases() => CliAliasManager.GetAliases().ToArray();

	public bool AliasExists(string alias) => CliAliasManager.AliasExists(alias);
}
