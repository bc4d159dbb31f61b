/*
 * A named library with its Arduino library name, version, download address, type and description,
 * plus the board installs that use it.
 */
namespace EvdeLia.Models;

/// <summary>
/// A firmware package (library) of the ESP package registry.
/// </summary>
public class EspPackage
{
    public int EspPackageId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// ArduinoLibraryName is kept apart from Name.
    /// </summary>
    public string ArduinoLibraryName { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string PackageType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    public List<BoardPackageInstall> Installs { get; set; } = new List<BoardPackageInstall>();
}
