/*
 * The feed type strings, kept as constants so that callers compare against one spelling.
 */
namespace EvdeLia.Models;

/// <summary>
/// The values of <see cref="VideoFeed.FeedType"/>.
/// </summary>
public static class VideoFeedTypes
{
    public const string Mjpeg = "Mjpeg";
    public const string Snapshot = "Snapshot";
    public const string Hls = "Hls";
    public const string ExternalPage = "ExternalPage";
    public const string Rtsp = "Rtsp";

    /// <summary>
    /// All lists the five types in declaration order.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[] { Mjpeg, Snapshot, Hls, ExternalPage, Rtsp };
}
