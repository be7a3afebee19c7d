/*
 * Async lookup of command recommendations; the query type is nested in
 * CommandRecommendationsService.
 */
using System.Threading.Tasks;
using Valbera.Core.Recipes;

namespace Valbera.Core.Recommendations;

public interface ICommandRecommendationsService
{
    Task<CommandRecommendations> GetCommandRecommendations(
        CommandRecommendationsService.CommandRecommendationsQuery query);
}
