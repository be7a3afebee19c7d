namespace Valbera.Core
{
    /// <summary>
    /// Raised when a skill must run in the cloud and the user did not consent to sending the files.
    /// </summary>
    public class CloudConcentException : Exception
    {
        public CloudConcentException()
            : base("This skill runs in the cloud, and sending the files to the cloud was not allowed.")
        {
        }
    }
}
