using System.Threading.Tasks;

namespace Valbera.Core.Ratings;

/// <summary>
/// Sends skill ratings to the backend.
/// </summary>
public interface ISkillRatingsService
{
    /// <summary>
    ///     Sends a rating to the relevant backend, and only persists it after a 2xx response.
    /// </summary>
    Task PostSkillRating(SkillRating rating);
}
