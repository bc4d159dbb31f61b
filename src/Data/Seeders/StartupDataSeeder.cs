/*
 * Runs once against a database context and adds the fixed starting rows in a single save: an admin
 * account, one email settings row and five ESP32 board variants. Each block checks only whether
 * its table is empty. Rows are never compared one by one, so a table that holds any rows at all is
 * skipped as a whole.
 */
using EvdeLia.Models;
using EvdeLia.Services;

namespace EvdeLia.Data.Seeders;

/// <summary>
/// Writes the rows that the pages need and that nothing else creates: the first admin account,
/// the single email settings row and the ESP32 board variants. Rows that exist are left alone.
/// </summary>
public static class StartupDataSeeder
{
    public static void Seed(AppDbContext db, string? initialAdminPassword, ILogger logger)
    {
        // The admin is added only when the users table is empty, so deleting or renaming the admin
        // later never brings it back. A null, empty or whitespace password skips the account and
        // only logs a warning.
        if (!db.AppUsers.Any())
        {
            if (string.IsNullOrWhiteSpace(initialAdminPassword))
            {
                logger.LogWarning("No user exists and Admin:InitialPassword is not set, so no admin account was created.");
            }
            else
            {
                db.AppUsers.Add(new AppUser
                {
                    Username = "admin",
                    Email = "admin@localhost",
                    PasswordHash = PasswordService.HashPassword(initialAdminPassword),
                    Role = "Admin",
                    IsActive = true,
                    CreatedAt = DateTime.UtcNow
                });
            }
        }

        // The email settings page only updates an existing row.
        if (!db.EmailSettings.Any())
        {
            // Only the port and the encryption mode are set here. Host, sender and credentials
            // keep their defaults until the settings are saved.
            db.EmailSettings.Add(new EmailSettings { SmtpPort = 587, EncryptionMode = "StartTls", UpdatedAtUtc = DateTime.UtcNow });
        }

        // The variants are added only when the table is empty. A table that holds even one variant
        // gets none of the five.
        if (!db.BoardVariants.Any())
        {
            db.BoardVariants.AddRange(
                Variant(1, "ESP32 Dev Module", "Classic ESP32 (WROOM-32) development board.", "esp32:esp32:esp32",
                    0, 39, "6,7,8,9,10,11", 21, 22, hasCamera: false, hasPsram: false, note: ""),
                Variant(2, "AI-Thinker ESP32-CAM", "ESP32 with OV2640 camera and PSRAM.", "esp32:esp32:esp32cam",
                    0, 16, "0,1,3,5,6,7,8,9,10,11,16", 14, 15, hasCamera: true, hasPsram: true,
                    note: "Most GPIOs are taken by the camera and SD card; only a few pins are free for sensors."),
                Variant(3, "Seeed XIAO ESP32S3 Sense", "ESP32-S3 with OV2640 camera and PSRAM.", "esp32:esp32:XIAO_ESP32S3",
                    1, 44, "10,11,12,13,14,15,16,17,18,19,20,38,39,40,47,48", 5, 6, hasCamera: true, hasPsram: true, note: ""),
                Variant(4, "ESP32-S3 DevKitC", "ESP32-S3 development board.", "esp32:esp32:esp32s3",
                    0, 48, "19,20,26,27,28,29,30,31,32", 8, 9, hasCamera: false, hasPsram: false, note: ""),
                Variant(5, "ESP32-C3 DevKitM", "Single-core RISC-V ESP32-C3 board (Bluetooth LE only).", "esp32:esp32:esp32c3",
                    0, 21, "11,12,13,14,15,16,17,18,19", 8, 9, hasCamera: false, hasPsram: false,
                    note: "Bluetooth LE only; GPIO 18 and 19 are the USB pins."));
        }

        // A single SaveChanges writes all three blocks together. It runs even when nothing was
        // added.
        db.SaveChanges();
    }

    /// <summary>
    /// Every variant is built with HasWifi and HasBluetooth true, WifiIncompatible false and
    /// IsEnabled true. Only the arguments differ between them. For example, variant 2 gets GpioMin
    /// 0, GpioMax 16, SDA 14, SCL 15 and SortOrder 2.
    /// </summary>
    private static BoardVariant Variant(int sortOrder, string name, string description, string fqbn, int gpioMin, int gpioMax,
        string reservedGpiosCsv, int sdaPin, int sclPin, bool hasCamera, bool hasPsram, string note) => new()
    {
        Name = name,
        Description = description,
        Fqbn = fqbn,
        GpioMin = gpioMin,
        GpioMax = gpioMax,
        ReservedGpiosCsv = reservedGpiosCsv,
        DefaultSdaPin = sdaPin,
        DefaultSclPin = sclPin,
        HasWifi = true,
        HasBluetooth = true,
        HasCamera = hasCamera,
        HasPsram = hasPsram,
        WifiIncompatible = false,
        CompatibilityNote = note,
        IsEnabled = true,
        SortOrder = sortOrder
    };
}
