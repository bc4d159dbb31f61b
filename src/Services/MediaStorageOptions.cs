/*
 * Holds the app data and media root paths, set only at initialization.
 */
namespace EvdeLia.Services;

public sealed class MediaStorageOptions
{
    public string AppDataPath { get; init; } = string.Empty;
    public string MediaRootPath { get; init; } = string.Empty;
}
