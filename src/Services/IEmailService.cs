namespace EvdeLia.Services;

/// <summary>
/// Sends mail through the SMTP server stored in the EmailSettings row.
/// </summary>
public interface IEmailService
{
    Task<(bool Success, string Message)> SendTestEmailAsync(string toEmail);

    Task<(bool Success, string Message)> SendRoleStatusAlertAsync(string toEmail, string roleName, string status);

    Task<(bool Success, string Message)> SendEmailAsync(string toEmail, string subject, string body, bool isHtml = false);
}
