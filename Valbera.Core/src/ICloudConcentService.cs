using System.Threading.Tasks;

namespace Valbera.Core;

/// <summary>
/// Contract for the cloud-sync consent prompt that is shown when saving to a cloud-mounted location
/// fails.
/// </summary>
public interface ICloudConcentService
{
    /// <summary>
    ///     Asks for consent in the Infra layer and retries once when rejected.
    /// </summary>
    /// <param name="moreThanOne">True when more than one sent file comes from OneDrive or similar.</param>
    /// <param name="force">
    ///     True on the file-specific path (user clicked Save or dragged a file, and the file resolved to a cloud
    ///     mount): consent is requested regardless of current consent state. On the bulk path error tallies don't
    ///     identify cloud failures, so this stays false and reviewing-first users aren't interrupted.
    /// </param>
    /// <returns>True once consent was obtained (or was already set); false if the user declined the retry.</returns>
    Task<bool> AskForCloudConsent(bool moreThanOne, bool force = false);

    /// <summary>
    ///     Clears the persisted cloud-sync consent so the notice is shown again on the next failure.
    /// </summary>
    void WithdrawCloudConsent();
}
