/*
 * Backs the About page with version and license state. The version string is read from assembly
 * metadata. The license status comes from the injected license service when the page initializes.
 * The status object and activationMessage are state shared with the markup, which reads them
 * through small text helpers. The refresh, activate and release handlers each replace the status
 * with the service's result and set a message. The leading words of that message choose success or
 * warning styling. Activation needs a non-blank key, and release also needs a status that is
 * already activated.
 */
using System.Reflection;
using EvdeLia.Services;
using Microsoft.AspNetCore.Components;

namespace EvdeLia.Components.Pages;

partial class About
{
    [Inject]
    private TimeFormattingService TimeFormat { get; set; }

    [Inject]
    private ILicenseService LicenseService { get; set; }

    /// <summary>
    /// Null until the first GetStatusAsync call completes; the helpers and the markup treat null as
    /// still loading.
    /// </summary>
    private LicenseStatusResult licenseStatus;
    /// <summary>
    /// Set at construction so the first render has a version before OnInitializedAsync runs; that
    /// method recomputes it the same way.
    /// </summary>
    private string applicationVersion = GetApplicationVersionText();
    private string licenseKeyInput = string.Empty;
    private string activationMessage = string.Empty;

    /// <summary>
    /// Success styling is chosen only when the message starts, ignoring case, with one of these
    /// prefixes; anything else gets the warning class, including exception text. Example:
    /// "Activated successfully." is success, while "Activating license..." and "Please enter a
    /// license key first." are warnings.
    /// </summary>
    private string activationMessageCssClass =>
        activationMessage.StartsWith("Ready", StringComparison.OrdinalIgnoreCase) ||
        activationMessage.StartsWith("Activated", StringComparison.OrdinalIgnoreCase) ||
        activationMessage.StartsWith("License activated", StringComparison.OrdinalIgnoreCase) ||
        activationMessage.StartsWith("This installation is activated", StringComparison.OrdinalIgnoreCase) ||
        activationMessage.StartsWith("Released", StringComparison.OrdinalIgnoreCase) ||
        activationMessage.StartsWith("License released", StringComparison.OrdinalIgnoreCase) ||
        activationMessage.StartsWith("License status refreshed", StringComparison.OrdinalIgnoreCase)
            ? "activation-message success"
            : "activation-message warning";

    protected override async Task OnInitializedAsync()
    {
        applicationVersion = GetApplicationVersionText();
        // The page can render before this await finishes, so every status display must handle a
        // null licenseStatus.
        licenseStatus = await LicenseService.GetStatusAsync();
    }

    private static string GetApplicationVersionText()
    {
        // Falls back to this component's own assembly when there is no entry assembly.
        var assembly = Assembly.GetEntryAssembly() ?? typeof(About).Assembly;
        var informationalVersion = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        // Prefers the informational version and falls back to the numeric assembly version.
        var rawVersion = !string.IsNullOrWhiteSpace(informationalVersion)
            ? informationalVersion
            : assembly.GetName().Version?.ToString();

        if (string.IsNullOrWhiteSpace(rawVersion))
        {
            return "Unknown";
        }

        // Drops everything from the first '+' onward, so "1.4.2+meta" becomes "1.4.2".
        var separatorIndex = rawVersion.IndexOf('+');
        if (separatorIndex >= 0)
        {
            rawVersion = rawVersion[..separatorIndex];
        }

        rawVersion = rawVersion.Trim();

        if (Version.TryParse(rawVersion, out var parsedVersion) &&
            parsedVersion.Revision == 0 &&
            parsedVersion.Build >= 0)
        {
            return $"{parsedVersion.Major}.{parsedVersion.Minor}.{parsedVersion.Build}";
        }

        return rawVersion;
    }

    private string GetLicenseStatusText()
    {
        return licenseStatus?.StatusText ?? "Loading...";
    }

    private string GetTrialDaysText()
    {
        if (licenseStatus == null)
        {
            return "Loading...";
        }

        // An activated license shows "Activated" even if trial days are still set.
        if (licenseStatus.IsActivated)
        {
            return "Activated";
        }

        // A null count means the trial has not begun; zero still prints "0".
        return licenseStatus.TrialDaysRemaining.HasValue
            ? licenseStatus.TrialDaysRemaining.Value.ToString()
            : "Not started";
    }

    private string GetInstallationIdText()
    {
        // A blank id is shown as loading, the same as a missing status.
        if (!string.IsNullOrWhiteSpace(licenseStatus?.InstallationId))
        {
            return licenseStatus.InstallationId;
        }

        return "Loading...";
    }

    private string FormatDate(DateTime? utcDate)
    {
        return TimeFormat.Format(utcDate, "dd MMM yyyy h:mm tt", "Not available");
    }

    private async Task RefreshLicenseStatusAsync()
    {
        // Always ends with the refreshed message, which matches a success prefix.
        licenseStatus = await LicenseService.GetStatusAsync();
        activationMessage = "License status refreshed.";
    }

    private async Task ActivateLicenseOnlineAsync()
    {
        // A blank key stops here without calling the service.
        if (string.IsNullOrWhiteSpace(licenseKeyInput))
        {
            activationMessage = "Please enter a license key first.";
            return;
        }

        try
        {
            // Visible while the call is pending because the page re-renders when the handler first
            // yields; this text gets the warning style.
            activationMessage = "Activating license...";
            // Only the value sent is trimmed; the input field keeps what the user typed.
            licenseStatus = await LicenseService.ActivateOnlineAsync(licenseKeyInput.Trim());
            // A blank service message falls back to a fixed success text; otherwise the service's
            // own wording decides the style.
            activationMessage = string.IsNullOrWhiteSpace(licenseStatus.Message)
                ? "Activated successfully."
                : licenseStatus.Message;
        }
        catch (Exception ex)
        {
            // On failure the previous licenseStatus stays in place and only the message changes.
            activationMessage = ex.Message;
        }
    }

    private async Task ReleaseLicenseOnlineAsync()
    {
        // Checks the status already held by the page, not a fresh one; a null status counts as not
        // activated.
        if (licenseStatus?.IsActivated != true)
        {
            activationMessage = "There is no active license on this machine to release.";
            return;
        }

        if (string.IsNullOrWhiteSpace(licenseKeyInput))
        {
            activationMessage = "Please enter the current license key before releasing this machine.";
            return;
        }

        try
        {
            activationMessage = "Releasing license from this machine...";
            licenseStatus = await LicenseService.ReleaseLicenseOnlineAsync(licenseKeyInput.Trim());
            // The key field is cleared only when the release call returns; after an exception it
            // keeps the typed key.
            licenseKeyInput = string.Empty;
            activationMessage = string.IsNullOrWhiteSpace(licenseStatus.Message)
                ? "License released from this machine."
                : licenseStatus.Message;
        }
        catch (Exception ex)
        {
            activationMessage = ex.Message;
        }
    }
}
