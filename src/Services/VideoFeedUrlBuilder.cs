using System.Net;
using EvdeLia.Models;

namespace EvdeLia.Services;

/// <summary>
/// Camera URLs of a feed: built from the board's address and the feed's port and path when the feed
/// builds its URLs automatically, otherwise the URLs stored on the feed.
/// </summary>
public static class VideoFeedUrlBuilder
{
    public static string BuildStreamUrl(VideoFeed feed, BoardDevice? board) =>
        Build(feed, board, feed.StreamPort, feed.StreamPath, feed.StreamUrl);

    public static string BuildSnapshotUrl(VideoFeed feed, BoardDevice? board) =>
        Build(feed, board, feed.SnapshotPort, feed.SnapshotPath, feed.SnapshotUrl);

    /// <summary>
    /// The server can relay MJPEG and snapshot feeds whose URL is plain http(s); HLS, RTSP and
    /// external pages are left to the browser.
    /// </summary>
    public static bool CanProxy(VideoFeed feed, BoardDevice? board) =>
        (feed.FeedType == VideoFeedTypes.Mjpeg || feed.FeedType == VideoFeedTypes.Snapshot)
        && Uri.TryCreate(BuildStreamUrl(feed, board), UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// The address in its plain form ("::ffff:10.0.0.5" gives "10.0.0.5"), or null when it is blank or not an IP address.
    /// </summary>
    public static string? NormalizeIpAddress(string? ipAddress)
    {
        if (string.IsNullOrWhiteSpace(ipAddress) || !IPAddress.TryParse(ipAddress.Trim(), out var address))
            return null;

        return (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
    }

    private static string Build(VideoFeed feed, BoardDevice? board, int port, string path, string storedUrl)
    {
        var ipAddress = NormalizeIpAddress(board?.IpAddress);
        if (!feed.AutoBuildUrls || ipAddress is null)
            return storedUrl;

        var host = ipAddress.Contains(':') ? $"[{ipAddress}]" : ipAddress;
        var portPart = port > 0 ? $":{port}" : string.Empty;
        var pathPart = string.IsNullOrWhiteSpace(path) ? string.Empty : "/" + path.Trim().TrimStart('/');
        return $"http://{host}{portPart}{pathPart}";
    }
}
