/*
 * Reports a credit shortage with the amount a run needs and the balance available; it sets no
 * message of its own.
 */
namespace Valbera.Integration.Exceptions
{
    using System;

    public class NotEnoughCreditsException : Exception
    {
        public int CreditsRequired { get; }

        public int CreditsBalance { get; }

        public NotEnoughCreditsException(int creditsRequired, int creditsBalance)
        {
            this.CreditsRequired = creditsRequired;
            this.CreditsBalance = creditsBalance;
        }
    }
}
