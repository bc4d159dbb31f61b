/*
 * A login account with its password hash, role, active flag and lockout state. It owns its
 * password reset tokens.
 */
using System.ComponentModel.DataAnnotations;

namespace EvdeLia.Models;

public class AppUser
{
    [Key]
    public int UserId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// FailedLoginAttempts and LockoutEndUtc are stored here, but the lockout itself is applied by
    /// the code that reads them.
    /// </summary>
    public int FailedLoginAttempts { get; set; }
    public DateTime? LockoutEndUtc { get; set; }

    public List<PasswordResetToken> PasswordResetTokens { get; set; } = new List<PasswordResetToken>();
}
