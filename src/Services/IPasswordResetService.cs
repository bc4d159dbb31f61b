namespace EvdeLia.Services;

/// <summary>
/// Password reset by emailed link, as the forgot-password and reset-password pages use it.
/// </summary>
public interface IPasswordResetService
{
    Task<(bool Success, string Message)> SendResetEmailAsync(string email, string baseUrl);

    Task<(bool Success, string Message)> ResetPasswordAsync(string token, string newPassword);
}
