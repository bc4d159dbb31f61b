using Microsoft.AspNetCore.Identity;

namespace EvdeLia.Services;

/// <summary>
/// Salted password hashes in ASP.NET Core Identity's format; no user data goes into the hash.
/// </summary>
public static class PasswordService
{
    private static readonly PasswordHasher<object> Hasher = new();

    public static string HashPassword(string password) => Hasher.HashPassword(null!, password);

    public static bool VerifyPassword(string password, string passwordHash) =>
        !string.IsNullOrEmpty(passwordHash)
        && Hasher.VerifyHashedPassword(null!, passwordHash, password) != PasswordVerificationResult.Failed;
}
