namespace EvdeLia.Models;

/// <summary>
/// SMTP settings used to send alert and password-reset e-mail.
/// </summary>
public class EmailSettings
{
    public int EmailSettingsId { get; set; }
    public bool IsEnabled { get; set; }
    public string? SmtpHost { get; set; }
    public int SmtpPort { get; set; }
    /// <summary>"SslTls", "StartTls" or none.</summary>
    public string EncryptionMode { get; set; } = string.Empty;
    public string AuthMode { get; set; } = string.Empty;
    public string? SenderName { get; set; }
    public string? SenderEmail { get; set; }
    public string? Username { get; set; }
    public string? Secret { get; set; }
    /// <summary>Default recipient of sensor alerts.</summary>
    public string? NotificationEmail { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
