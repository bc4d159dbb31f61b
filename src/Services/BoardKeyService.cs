using System.Security.Cryptography;

namespace EvdeLia.Services;

/// <summary>
/// The installation's board key: with <see cref="UserName"/> the credentials a board signs in to the MQTT broker
/// with and that its OTA update endpoint requires (HTTP Basic). Made at random on first use and kept in
/// <c>{AppDataPath}/board-key</c>.
/// </summary>
public class BoardKeyService
{
    public const string UserName = "ahap-board";

    public string Key { get; }

    public BoardKeyService(MediaStorageOptions media)
    {
        var path = Path.Combine(media.AppDataPath, "board-key");
        if (!File.Exists(path))
            File.WriteAllText(path, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant());
        Key = File.ReadAllText(path).Trim();
    }
}
