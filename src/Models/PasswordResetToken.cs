/*
 * One password reset token of a user, stored as TokenHash with its UTC expiry.
 */
namespace EvdeLia.Models;

public class PasswordResetToken
{
    public int PasswordResetTokenId { get; set; }
    public int UserId { get; set; }
    public AppUser? User { get; set; }
    public string TokenHash { get; set; } = string.Empty;
    public DateTime ExpiresAtUtc { get; set; }
}
