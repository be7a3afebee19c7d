/*
 * A marker exception with no data of its own, built only through its implicit parameterless
 * constructor.
 */
using System;

namespace Valbera.Core.Exceptions
{
    public class UnlimitedSkillJobCreditLimitException : Exception
    {
    }
}
