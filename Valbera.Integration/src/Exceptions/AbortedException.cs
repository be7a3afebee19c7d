/*
 * Signals an aborted skill run, built with no inner exception or message.
 */
namespace Valbera.Integration.Exceptions
{
    public class AbortedException : AbstractSkillRunNotOurFaultException
    {
        public AbortedException()
            : base((System.Exception)null)
        {
        }
    }
}
