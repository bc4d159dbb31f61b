/*
 * Keeps one local license record per installation in the database and turns it into a status for
 * callers. The row with the lowest LicenseStateId is treated as that record.
 * GetOrCreateLicenseStateAsync creates it on first use with a random installation id and a hashed
 * machine fingerprint. BuildStatusResult ranks activation above the trial dates. Online activation
 * and release post the key, installation id and fingerprint to URLs from configuration. The stored
 * record changes only when the server answers with a success status and a parsed body whose
 * Success is true.
 */
using EvdeLia.Data;
using EvdeLia.Models;
using Microsoft.EntityFrameworkCore;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace EvdeLia.Services;

/// <summary>
/// Built only by BuildStatusResult; the trial dates are copied even when the installation is
/// activated.
/// </summary>
public sealed class LicenseStatusResult
{
    public LicenseStatusKind Status { get; set; }
    public string StatusText { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime? TrialStartedAtUtc { get; set; }
    public DateTime? TrialExpiresAtUtc { get; set; }
    public int? TrialDaysRemaining { get; set; }
    public bool IsActivated { get; set; }
    public string InstallationId { get; set; } = string.Empty;
}

/// <summary>
/// Sent as the JSON body to both the activation URL and the release URL.
/// </summary>
public sealed class LicenseActivationRequest
{
    public string LicenseKey { get; set; } = string.Empty;
    public string InstallationId { get; set; } = string.Empty;
    public string MachineFingerprintHash { get; set; } = string.Empty;
    public string ProductCode { get; set; } = "A-HAP";
}

/// <summary>
/// Read back from both endpoints; ActivationEmail is only stored after an activation.
/// </summary>
public sealed class LicenseActivationResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string ActivationEmail { get; set; } = string.Empty;
}

public sealed class TrialStatusResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string ProductCode { get; set; } = "A-HAP";
    public string Status { get; set; } = string.Empty;
    public DateTime? TrialStartedAtUtc { get; set; }
    public DateTime? TrialExpiresAtUtc { get; set; }
    public DateTime ServerTimeUtc { get; set; }
}

public class LicenseService : ILicenseService
{
    /// <summary>
    /// Each public method creates and disposes its own context from this factory, so every call
    /// loads the row fresh and saves its own changes before returning.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Supplies LicenseServer:ActivationUrl and LicenseServer:ReleaseUrl, which are read only when
    /// the online calls run.
    /// </summary>
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

    public LicenseService(
        IDbContextFactory<AppDbContext> dbFactory,
        IHttpClientFactory httpClientFactory,
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _dbFactory = dbFactory;
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
    }

    /// <summary>
    /// The new row is saved before returning, so the installation id stays the same on later calls.
    /// A stored fingerprint is never recomputed here; only a blank one is filled in.
    /// </summary>
    public async Task<LicenseState> GetOrCreateLicenseStateAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        var state = await db.LicenseStates
            .OrderBy(l => l.LicenseStateId)
            .FirstOrDefaultAsync();

        if (state == null)
        {
            state = new LicenseState
            {
                InstallationId = Guid.NewGuid().ToString("N"),
                IsActivated = false,
                MachineFingerprintHash = GetMachineFingerprintHash(),
                LastValidationStatus = "NotValidated",
                UpdatedAtUtc = DateTime.UtcNow
            };

            db.LicenseStates.Add(state);
            await db.SaveChangesAsync();
        }
        else if (string.IsNullOrWhiteSpace(state.MachineFingerprintHash))
        {
            state.MachineFingerprintHash = GetMachineFingerprintHash();
            state.UpdatedAtUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }

        return state;
    }

    /// <summary>
    /// The status is worked out against the current UTC time on each call, so a trial can turn
    /// expired between two calls without any write.
    /// </summary>
    public async Task<LicenseStatusResult> GetStatusAsync()
    {
        var state = await GetOrCreateLicenseStateAsync();

        return BuildStatusResult(state);
    }

    /// <summary>
    /// True only while the installation is activated or its trial is running.
    /// </summary>
    public async Task<bool> IsLicensedOrTrialActiveAsync()
    {
        var status = (await GetStatusAsync()).Status;
        return status is LicenseStatusKind.Activated or LicenseStatusKind.TrialActive;
    }

    /// <summary>
    /// Records an activation locally without contacting a server; ActivateOnlineAsync calls it only
    /// after the server approves. Both the trimmed key and its SHA-256 hex hash are stored, and a
    /// null email becomes an empty string.
    /// </summary>
    public async Task<LicenseStatusResult> SaveSuccessfulActivationAsync(string licenseKey, string activationEmail, string validationMessage)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            throw new ArgumentException("License key is required.", nameof(licenseKey));

        await using var db = await _dbFactory.CreateDbContextAsync();

        var state = await db.LicenseStates
            .OrderBy(l => l.LicenseStateId)
            .FirstOrDefaultAsync();

        // A row created here has no fingerprint yet; the check below fills it before saving.
        if (state == null)
        {
            state = new LicenseState
            {
                InstallationId = Guid.NewGuid().ToString("N"),
                IsActivated = false,
                LastValidationStatus = "NotValidated",
                UpdatedAtUtc = DateTime.UtcNow
            };

            db.LicenseStates.Add(state);
        }

        var nowUtc = DateTime.UtcNow;

        state.IsActivated = true;
        state.ActivatedAtUtc = nowUtc;
        state.LicenseKeyHash = HashText(licenseKey.Trim());
        state.LicenseKey = licenseKey.Trim();
        if (string.IsNullOrWhiteSpace(state.MachineFingerprintHash))
        {
            state.MachineFingerprintHash = GetMachineFingerprintHash();
        }
        state.ActivationEmail = activationEmail?.Trim() ?? string.Empty;
        state.LastValidationAtUtc = nowUtc;
        state.LastValidationStatus = "Activated";
        // A blank message falls back to the default text; otherwise the trimmed server message is
        // kept.
        state.LastValidationMessage = string.IsNullOrWhiteSpace(validationMessage)
            ? "License activated successfully."
            : validationMessage.Trim();
        state.UpdatedAtUtc = nowUtc;

        await db.SaveChangesAsync();

        return BuildStatusResult(state);
    }

    /// <summary>
    /// The key and URL are checked before any database or network work, so a bad argument leaves
    /// nothing written.
    /// </summary>
    public async Task<LicenseStatusResult> ActivateOnlineAsync(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            throw new ArgumentException("License key is required.", nameof(licenseKey));

        var activationUrl = _configuration["LicenseServer:ActivationUrl"];

        if (string.IsNullOrWhiteSpace(activationUrl))
            throw new InvalidOperationException("License activation server URL is not configured.");

        // Ensures the row exists and is saved, so the installation id sent to the server matches
        // the stored one.
        var state = await GetOrCreateLicenseStateAsync();

        var licenseRequest = new LicenseActivationRequest
        {
            LicenseKey = licenseKey.Trim(),
            InstallationId = state.InstallationId,
            MachineFingerprintHash = string.IsNullOrWhiteSpace(state.MachineFingerprintHash)
                ? GetMachineFingerprintHash()
                : state.MachineFingerprintHash,
            ProductCode = "A-HAP"
        };

        var client = _httpClientFactory.CreateClient();

        // Transport failures from the post propagate to the caller unchanged, and nothing is
        // stored.
        using var response = await client.PostAsJsonAsync(activationUrl, licenseRequest);

        LicenseActivationResponse? activationResponse = null;

        // The body is parsed before the status code is checked, so a server error message can
        // reach the caller; a body that fails to parse leaves the response null.
        try
        {
            activationResponse = await response.Content.ReadFromJsonAsync<LicenseActivationResponse>();
        }
        catch
        {
            // Invalid JSON response. We will handle that below.
        }

        // Checks run in order: HTTP status, then a missing body, then the Success flag. For
        // example, a 403 with a JSON message "Key in use" throws "Key in use", while a 500 with an
        // HTML body throws the text naming HTTP 500.
        if (!response.IsSuccessStatusCode)
        {
            var message = activationResponse?.Message;

            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(message)
                    ? $"Activation failed. Server returned HTTP {(int)response.StatusCode}."
                    : message);
        }

        if (activationResponse == null)
            throw new InvalidOperationException("Activation failed. The activation server did not return a valid response.");

        if (!activationResponse.Success)
        {
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(activationResponse.Message)
                    ? "Activation failed. The license server rejected this license key."
                    : activationResponse.Message);
        }

        // Saving reopens its own context and reloads the row, then marks it activated.
        return await SaveSuccessfulActivationAsync(
            licenseKey.Trim(),
            activationResponse.ActivationEmail,
            string.IsNullOrWhiteSpace(activationResponse.Message)
                ? "License activated successfully."
                : activationResponse.Message);
    }

    /// <summary>
    /// Unlike activation, this requires an existing row and never creates one. The local record is
    /// cleared only after the server confirms the release.
    /// </summary>
    public async Task<LicenseStatusResult> ReleaseLicenseOnlineAsync(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            throw new ArgumentException("License key is required to release this machine.", nameof(licenseKey));

        var releaseUrl = _configuration["LicenseServer:ReleaseUrl"];

        if (string.IsNullOrWhiteSpace(releaseUrl))
            throw new InvalidOperationException("License release server URL is not configured.");

        await using var db = await _dbFactory.CreateDbContextAsync();

        var state = await db.LicenseStates
            .OrderBy(l => l.LicenseStateId)
            .FirstOrDefaultAsync();

        if (state == null)
            throw new InvalidOperationException("No local license state was found for this installation.");

        // Ids filled in on the tracked row are saved only if the release succeeds, because
        // SaveChangesAsync runs at the end; any throw discards them with the context.
        if (string.IsNullOrWhiteSpace(state.InstallationId))
            state.InstallationId = Guid.NewGuid().ToString("N");

        if (string.IsNullOrWhiteSpace(state.MachineFingerprintHash))
            state.MachineFingerprintHash = GetMachineFingerprintHash();

        var releaseRequest = new LicenseActivationRequest
        {
            LicenseKey = licenseKey.Trim(),
            InstallationId = state.InstallationId,
            MachineFingerprintHash = state.MachineFingerprintHash,
            ProductCode = "A-HAP"
        };

        using var response = await _httpClientFactory.CreateClient().PostAsJsonAsync(releaseUrl, releaseRequest);

        LicenseActivationResponse? releaseResponse = null;

        try
        {
            releaseResponse = await response.Content.ReadFromJsonAsync<LicenseActivationResponse>();
        }
        catch
        {
            // Invalid JSON response. We will handle that below.
        }

        if (!response.IsSuccessStatusCode)
        {
            var message = releaseResponse?.Message;

            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(message)
                    ? $"License release failed. Server returned HTTP {(int)response.StatusCode}."
                    : message);
        }

        if (releaseResponse == null)
            throw new InvalidOperationException("License release failed. The license server did not return a valid response.");

        if (!releaseResponse.Success)
        {
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(releaseResponse.Message)
                    ? "License release failed. The license server rejected the request."
                    : releaseResponse.Message);
        }

        // The trial dates are kept, so after a release BuildStatusResult falls back to the trial;
        // an already expired trial reports TrialExpired.
        var nowUtc = DateTime.UtcNow;

        state.IsActivated = false;
        state.ActivatedAtUtc = null;
        state.LicenseKeyHash = string.Empty;
        state.LicenseKey = string.Empty;
        state.ActivationEmail = string.Empty;
        state.LastValidationAtUtc = nowUtc;
        state.LastValidationStatus = "Released";
        state.LastValidationMessage = string.IsNullOrWhiteSpace(releaseResponse.Message)
            ? "License released from this machine."
            : releaseResponse.Message;
        state.UpdatedAtUtc = nowUtc;

        await db.SaveChangesAsync();

        return BuildStatusResult(state);
    }

    /// <summary>
    /// Gives the same value while the machine name, OS description, architecture and machine id
    /// stay the same; the result is 64 uppercase hex characters.
    /// </summary>
    public string GetMachineFingerprintHash()
    {
        var raw = BuildRawMachineFingerprint();
        return HashText(raw);
    }

    /// <summary>
    /// SHA-256 yields 32 bytes, and Convert.ToHexString turns them into 64 uppercase hex
    /// characters.
    /// </summary>
    private static string HashText(string value)
    {
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Activation wins first, then missing trial dates, then the comparison against the expiry
    /// time.
    /// </summary>
    private static LicenseStatusResult BuildStatusResult(LicenseState state)
    {
        var nowUtc = DateTime.UtcNow;

        if (state.IsActivated)
        {
            return new LicenseStatusResult
            {
                Status = LicenseStatusKind.Activated,
                StatusText = "Activated",
                Message = "This installation is activated.",
                TrialStartedAtUtc = state.TrialStartedAtUtc,
                TrialExpiresAtUtc = state.TrialExpiresAtUtc,
                TrialDaysRemaining = null,
                IsActivated = true,
                InstallationId = state.InstallationId
            };
        }

        // If either trial date is missing, the trial counts as not started.
        if (state.TrialStartedAtUtc == null || state.TrialExpiresAtUtc == null)
        {
            return new LicenseStatusResult
            {
                Status = LicenseStatusKind.TrialNotStarted,
                StatusText = "Trial not started",
                Message = "The 7-day trial has not started yet.",
                TrialStartedAtUtc = state.TrialStartedAtUtc,
                TrialExpiresAtUtc = state.TrialExpiresAtUtc,
                TrialDaysRemaining = null,
                IsActivated = false,
                InstallationId = state.InstallationId
            };
        }

        // The boundary is inclusive, so the exact expiry instant still counts as active.
        if (nowUtc <= state.TrialExpiresAtUtc.Value)
        {
            var remaining = state.TrialExpiresAtUtc.Value - nowUtc;
            // Rounds partial days up and never shows fewer than one. For example, 2.1 days left
            // gives 3; 30 minutes left gives ceiling(0.02) = 1; exactly at expiry, 0 is raised to
            // 1.
            var remainingDays = Math.Max(1, (int)Math.Ceiling(remaining.TotalDays));

            return new LicenseStatusResult
            {
                Status = LicenseStatusKind.TrialActive,
                StatusText = "Trial active",
                Message = $"Your 7-day trial is active. {remainingDays} day(s) remaining.",
                TrialStartedAtUtc = state.TrialStartedAtUtc,
                TrialExpiresAtUtc = state.TrialExpiresAtUtc,
                TrialDaysRemaining = remainingDays,
                IsActivated = false,
                InstallationId = state.InstallationId
            };
        }

        // TrialDaysRemaining is 0 only here; the activated and not-started results leave it null.
        return new LicenseStatusResult
        {
            Status = LicenseStatusKind.TrialExpired,
            StatusText = "Trial expired",
            Message = "Your 7-day trial has expired. Please activate the software to continue using it.",
            TrialStartedAtUtc = state.TrialStartedAtUtc,
            TrialExpiresAtUtc = state.TrialExpiresAtUtc,
            TrialDaysRemaining = 0,
            IsActivated = false,
            InstallationId = state.InstallationId
        };
    }

    /// <summary>
    /// Blank parts are dropped before joining with "|". Where no machine id is read, four parts
    /// remain. Renaming the machine or any change to the OS description string changes the
    /// resulting hash.
    /// </summary>
    private static string BuildRawMachineFingerprint()
    {
        var machineId = TryReadMachineId();

        var parts = new[]
        {
            "A-HAP",
            Environment.MachineName,
            RuntimeInformation.OSDescription,
            RuntimeInformation.OSArchitecture.ToString(),
            machineId
        };

        return string.Join("|", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    /// <summary>
    /// On Linux, /etc/machine-id is tried before the dbus copy; on macOS, /var/db/dbuuid is read.
    /// Other systems and read errors yield an empty string, which the fingerprint join then drops.
    /// </summary>
    private static string TryReadMachineId()
    {
        try
        {
            if (OperatingSystem.IsLinux())
            {
                if (File.Exists("/etc/machine-id"))
                {
                    return File.ReadAllText("/etc/machine-id").Trim();
                }

                if (File.Exists("/var/lib/dbus/machine-id"))
                {
                    return File.ReadAllText("/var/lib/dbus/machine-id").Trim();
                }
            }

            if (OperatingSystem.IsMacOS())
            {
                var dbUuid = "/var/db/dbuuid";

                if (File.Exists(dbUuid))
                {
                    return File.ReadAllText(dbUuid).Trim();
                }
            }
        }
        catch
        {
            // Ignore machine ID read failures.
        }

        return string.Empty;
    }
}
