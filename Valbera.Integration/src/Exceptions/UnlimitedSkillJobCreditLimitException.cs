/*
 * Marker exception with no data; only its type carries meaning.
 */
namespace Valbera.Integration.Exceptions
{
    using System;

    public class UnlimitedSkillJobCreditLimitException : Exception
    {
    }
}
