namespace EvdeLia.Services;

/// <summary>
/// Licence status and online activation, as the pages, the board endpoints and the MQTT broker use them.
/// </summary>
public interface ILicenseService
{
    Task<LicenseStatusResult> GetStatusAsync();

    Task<bool> IsLicensedOrTrialActiveAsync();

    Task<LicenseStatusResult> ActivateOnlineAsync(string licenseKey);

    Task<LicenseStatusResult> ReleaseLicenseOnlineAsync(string licenseKey);
}
