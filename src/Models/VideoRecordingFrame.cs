namespace EvdeLia.Models;

/// <summary>
/// One captured camera frame stored on disk (media database). VideoFeedId and RoleId refer to
/// rows of the main database, without foreign keys.
/// </summary>
public class VideoRecordingFrame
{
    public int VideoRecordingFrameId { get; set; }
    public int VideoFeedId { get; set; }
    public int RoleId { get; set; }
    public string FeedName { get; set; } = string.Empty;
    /// <summary>"Recording", "Timelapse" or "ImageCapture".</summary>
    public string FrameType { get; set; } = string.Empty;
    public DateTime CapturedAtUtc { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public bool IsSuccess { get; set; }
}
