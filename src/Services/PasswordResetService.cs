/*
 * Issues and redeems password reset tokens. SendResetEmailAsync looks up an active user by exact
 * email and stores a row holding the SHA-256 hex of a fresh 32-byte random token and its expiry.
 * It then mails the raw token inside a link, and deletes the row again if the mail cannot be sent.
 * ResetPasswordAsync hashes the token it is given with the same HashToken, loads the matching row
 * with its user, checks the expiry and that the user is still active, and then sets the new
 * password hash and deletes all of that user's tokens in one save. Each call opens its own context
 * from the factory, so the methods share nothing except the database.
 */
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using EvdeLia.Data;
using EvdeLia.Models;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Services;

/// <summary>
/// Mails a random single-use token that expires after an hour; only its SHA-256 hash is stored.
/// </summary>
public class PasswordResetService : IPasswordResetService
{
    /// <summary>
    /// Added to the current UTC time when a row is created; ResetPasswordAsync refuses a row whose
    /// expiry is at or before now, so a token made at time t stops working at exactly t plus one
    /// hour.
    /// </summary>
    public static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

    /// <summary>
    /// The same answer for a known and an unknown address, so the page does not reveal who has an
    /// account.
    /// </summary>
    public const string SentMessage = "If an account uses that email address, a password reset link has been sent to it.";

    /// <summary>
    /// Returned for an unknown token, an expired one or one whose user is inactive alike, so the
    /// caller cannot tell which check failed.
    /// </summary>
    public const string InvalidTokenMessage = "This reset link is invalid or has expired.";

    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IEmailService _emailService;
    private readonly ILogger<PasswordResetService> _logger;

    public PasswordResetService(IDbContextFactory<AppDbContext> dbFactory, IEmailService emailService, ILogger<PasswordResetService> logger)
    {
        _dbFactory = dbFactory;
        _emailService = emailService;
        _logger = logger;
    }

    public async Task<(bool Success, string Message)> SendResetEmailAsync(string email, string baseUrl)
    {
        // A new context per call, disposed when the method ends, so no tracked entities carry over
        // between requests.
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Only active users match, so a deactivated account is handled like an unknown address and
        // gets no mail.
        var user = await db.AppUsers.FirstOrDefaultAsync(u => u.IsActive && u.Email == email);
        if (user == null)
            return (true, SentMessage);

        // 32 random bytes encode to a 43-character Base64Url string without padding, whose
        // characters need no escaping in a query string.
        var token = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        var row = new PasswordResetToken
        {
            UserId = user.UserId,
            TokenHash = HashToken(token),
            ExpiresAtUtc = DateTime.UtcNow.Add(TokenLifetime)
        };
        // The row is saved before the mail is sent, so the link can be redeemed as soon as it
        // arrives.
        db.PasswordResetTokens.Add(row);
        await db.SaveChangesAsync();

        var link = $"{baseUrl}/reset-password?token={token}";
        // Both the user name and the link are HTML-encoded because they are placed inside HTML
        // markup, and the mail is sent as HTML.
        var body =
            "<div style=\"font-family: Arial, sans-serif; line-height: 1.5;\">\r\n" +
            "    <h2>A-HAP Password Reset</h2>\r\n" +
            $"    <p>A password reset was requested for the account <strong>{WebUtility.HtmlEncode(user.Username)}</strong>.</p>\r\n" +
            $"    <p><a href=\"{WebUtility.HtmlEncode(link)}\">{WebUtility.HtmlEncode(link)}</a></p>\r\n" +
            "    <p>The link can be used once and expires in one hour. If you did not ask for it, ignore this email.</p>\r\n" +
            "</div>";

        var (sent, error) = await _emailService.SendEmailAsync(user.Email, "A-HAP - Password Reset", body, true);
        if (!sent)
        {
            // The failure goes to the log only: telling the page would reveal that the address
            // has an account.
            _logger.LogWarning("Password reset email for user {UserId} was not sent: {Error}", user.UserId, error);
            // A token whose mail never went out is deleted, so no redeemable row is left for a
            // link nobody received; the caller still gets the same success message.
            db.PasswordResetTokens.Remove(row);
            await db.SaveChangesAsync();
        }

        return (true, SentMessage);
    }

    public async Task<(bool Success, string Message)> ResetPasswordAsync(string token, string newPassword)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // The incoming token is hashed exactly as at creation, so the lookup compares hex digests
        // and the raw token never appears in the query.
        var hash = HashToken(token);
        var row = await db.PasswordResetTokens
            .Include(t => t.User)
            .FirstOrDefaultAsync(t => t.TokenHash == hash);

        // In all the refusing cases the row is left in place, so a refused request deletes
        // nothing.
        if (row?.User == null || row.ExpiresAtUtc <= DateTime.UtcNow || !row.User.IsActive)
            return (false, InvalidTokenMessage);

        // Only the output of PasswordService.HashPassword is stored; the plain password is not
        // kept.
        row.User.PasswordHash = PasswordService.HashPassword(newPassword);

        // Removing the user's tokens makes this link, and any older one, unusable.
        db.PasswordResetTokens.RemoveRange(await db.PasswordResetTokens.Where(t => t.UserId == row.UserId).ToListAsync());
        // The password change and the token deletion go through one SaveChangesAsync, so they are
        // committed together or not at all.
        await db.SaveChangesAsync();

        return (true, "Your password has been reset. You can now sign in with the new password.");
    }

    /// <summary>
    /// Gives the 64-character upper-case hex of the SHA-256 digest of the token's UTF-8 bytes;
    /// creation and lookup must both use it so that the stored and computed values match.
    /// </summary>
    private static string HashToken(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}
