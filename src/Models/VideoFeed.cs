namespace EvdeLia.Models;

/// <summary>
/// A camera feed (typically an ESP32-CAM) of a role, with its recording and flash LED settings.
/// </summary>
public class VideoFeed
{
    public int VideoFeedId { get; set; }

    public int RoleId { get; set; }
    public Role? Role { get; set; }

    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>One of <see cref="VideoFeedTypes.All"/>.</summary>
    public string FeedType { get; set; } = string.Empty;

    /// <summary>When set, the stream and snapshot URLs are built from the board's IP, ports and paths.</summary>
    public bool AutoBuildUrls { get; set; }
    public int StreamPort { get; set; }
    public string StreamPath { get; set; } = string.Empty;
    public int SnapshotPort { get; set; }
    public string SnapshotPath { get; set; } = string.Empty;
    public string StreamUrl { get; set; } = string.Empty;
    public string SnapshotUrl { get; set; } = string.Empty;
    public bool UseProxy { get; set; }

    public bool IsEnabled { get; set; }
    public int SortOrder { get; set; }

    public bool RecordingEnabled { get; set; }
    public int RecordingIntervalSeconds { get; set; }
    public bool TimelapseEnabled { get; set; }
    public int TimelapseIntervalSeconds { get; set; }
    public int MediaRetentionDays { get; set; }

    public bool FlashLedEnabled { get; set; }
    public int FlashLedGpioPin { get; set; }
    public bool FlashLedManualState { get; set; }
    public bool FlashLedActiveDuringCapture { get; set; }
    public int FlashWarmupMilliseconds { get; set; }
    /// <summary>The flash stays on until this time while a capture is in progress.</summary>
    public DateTime? FlashLedCaptureUntilUtc { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
