using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace EvdeLia.Services.Security;

/// <summary>
/// Encrypts a string column on write and decrypts it on read with ASP.NET Data Protection. The keys
/// live in the application's key ring, never in code; the start hands the provider in through
/// <see cref="Configure"/> before the first query.
/// </summary>
public sealed class EncryptedStringValueConverter : ValueConverter<string, string>
{
    private static IDataProtector? _protector;

    public EncryptedStringValueConverter()
        : base(value => Protector.Protect(value), stored => Protector.Unprotect(stored))
    {
    }

    /// <summary>
    /// EF Core shares one model, and so this converter, across every context in the process, so the
    /// first provider handed in stays in use.
    /// </summary>
    public static void Configure(IDataProtectionProvider provider)
    {
        _protector ??= provider.CreateProtector("EvdeLia.Data.EncryptedString");
    }

    private static IDataProtector Protector =>
        _protector ?? throw new InvalidOperationException("EncryptedStringValueConverter.Configure was not called.");
}
