namespace Valbera.Core;

/// <summary>The consent that says no, for any client with no place to ask.</summary>
public class DenyingCloudConcentService : ICloudConcentService
{
    public Task<bool> AskForCloudConsent(bool moreThanOne, bool force = false) =>
        Task.FromResult(false);

    /// <summary>
    /// Consent is never granted, so there is nothing to withdraw.
    /// </summary>
    public void WithdrawCloudConsent()
    {
    }
}
