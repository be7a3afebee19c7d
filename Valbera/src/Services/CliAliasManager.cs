using Valbera.Platform;

namespace Valbera.Services;

/// <summary>
/// The command-line aliases the app adds and removes, through the platform's alias service.
/// </summary>
public class CliAliasManager
{
    private readonly ICliAliasService _cliAliasService;

    public CliAliasManager(ICliAliasService cliAliasService)
    {
        _cliAliasService = cliAliasService;
    }

    public void AddAlias(string alias, string recipePath) => _cliAliasService.AddAlias(alias, recipePath);

    public void RemoveAlias(string alias) => _cliAliasService.RemoveAlias(alias);

    public string[] GetAliases() => _cliAliasService.GetAliases();

    public bool AliasExists(string alias) => _cliAliasService.AliasExists(alias);
}
