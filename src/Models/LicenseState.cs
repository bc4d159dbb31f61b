/*
 * The single stored licensing record: installation id, activation key and its hash, machine
 * fingerprint hash, trial window and the outcome of the last validation.
 */
namespace EvdeLia.Models;

public class LicenseState
{
    public int LicenseStateId { get; set; }
    public string InstallationId { get; set; } = string.Empty;
    public bool IsActivated { get; set; }
    public DateTime? ActivatedAtUtc { get; set; }
    public string LicenseKey { get; set; } = string.Empty;
    public string LicenseKeyHash { get; set; } = string.Empty;
    public string ActivationEmail { get; set; } = string.Empty;
    public string MachineFingerprintHash { get; set; } = string.Empty;
    /// <summary>
    /// Both trial times are nullable, so a trial that has not started leaves them null.
    /// </summary>
    public DateTime? TrialStartedAtUtc { get; set; }
    public DateTime? TrialExpiresAtUtc { get; set; }
    public DateTime LastValidationAtUtc { get; set; }
    public string LastValidationStatus { get; set; } = string.Empty;
    public string LastValidationMessage { get; set; } = string.Empty;
    public DateTime UpdatedAtUtc { get; set; }
}
