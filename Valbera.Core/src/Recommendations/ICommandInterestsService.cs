/*
 * Async lookup of command interests for a given query.
 */
using System.Threading.Tasks;

namespace Valbera.Core.Recommendations;

public interface ICommandInterestsService
{
    Task<CommandInterests> GetCommandInterests(CommandInterestsQuery query);
}
