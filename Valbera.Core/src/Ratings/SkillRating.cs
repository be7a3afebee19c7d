/*
 * Holds one integer rating tied to a session identifier.
 */
namespace Valbera.Core.Ratings;

public class SkillRating
{
    public Guid SessionId { get; set; }
    public int Rating { get; set; }
}
