/*
 * Plain data shapes with no logic of their own: login, user, password, role, output, schedule,
 * sensor, rule, flash and recording request bodies, plus one recording description. Create shapes
 * mostly use non-nullable members with defaults, while update shapes mostly use nullable members,
 * so a member that was left out can be told apart from one that was sent. Rule conditions use one
 * shared shape for both alert rules and output trigger rules. Any checking of these values happens
 * in the code that receives them.
 */
namespace EvdeLia.Controllers;

public class MobileLoginRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public bool RememberMe { get; set; }
}

public class CreateUserRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? Role { get; set; }
}

public class ChangePasswordRequest
{
    public string CurrentPassword { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}

/// <summary>
/// Port is a plain int, so a body without it yields 0 rather than null. The other text members are
/// nullable and can arrive absent.
/// </summary>
public class MobileEmailSettingsRequest
{
    public string? Host { get; set; }
    public int Port { get; set; }
    public string? EncryptionMode { get; set; }
    public string? AuthMode { get; set; }
    public string? SenderName { get; set; }
    public string? SenderEmail { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? NotificationEmail { get; set; }
    public bool IsEnabled { get; set; }
}

public class CreateRoleRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

public class UpdateRoleRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Unlike Name and Description, this flag is not nullable, so a body that leaves it out sets it
    /// to false rather than keeping the stored value.
    /// </summary>
    public bool EmailNotificationsEnabled { get; set; }
}

public class CreateOutputRequest
{
    public string? Name { get; set; }
    /// <summary>
    /// GpioPin is a plain int, so an omitted pin reads as 0.
    /// </summary>
    public int GpioPin { get; set; }
    public string? Type { get; set; }
    public bool IsActiveLow { get; set; }
}

/// <summary>
/// A GpioPin of 0 or less and a null IsActiveLow leave the stored values.
/// </summary>
public class UpdateOutputRequest
{
    public string? Name { get; set; }
    public int GpioPin { get; set; }
    public string? Type { get; set; }
    public bool? IsActiveLow { get; set; }
}

public class ToggleRequest
{
    public bool Status { get; set; }
}

public class CreateScheduleRequest
{
    public string Name { get; set; } = string.Empty;
    public string? ScheduleMode { get; set; }
    public string? RecurrenceType { get; set; }
    public bool IsEnabled { get; set; }
    public string? StartTime { get; set; }
    public string? EndTime { get; set; }
    public string? AnchorStartTime { get; set; }
    public int? IntervalMinutes { get; set; }
    public int? RunDurationMinutes { get; set; }
    public DateTime? ScheduleEndsAt { get; set; }
    public DateTime? OneTimeDate { get; set; }
    public string? DaysOfWeek { get; set; }
    public int? DayOfMonth { get; set; }
    public int? MonthOfYear { get; set; }
}

/// <summary>
/// Every member is nullable: a member left out of the body keeps the stored value.
/// </summary>
public class UpdateScheduleRequest
{
    public string? Name { get; set; }
    public string? ScheduleMode { get; set; }
    public string? RecurrenceType { get; set; }
    public bool? IsEnabled { get; set; }
    public string? StartTime { get; set; }
    public string? EndTime { get; set; }
    public string? AnchorStartTime { get; set; }
    public int? IntervalMinutes { get; set; }
    public int? RunDurationMinutes { get; set; }
    public DateTime? ScheduleEndsAt { get; set; }
    public DateTime? OneTimeDate { get; set; }
    public string? DaysOfWeek { get; set; }
    public int? DayOfMonth { get; set; }
    public int? MonthOfYear { get; set; }
}

public class ToggleScheduleRequest
{
    public bool IsEnabled { get; set; }
}

public class CreateSensorRequest
{
    public int SensorTypeId { get; set; }
    public string AliasName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? PinConfigJson { get; set; }
    /// <summary>
    /// PollIntervalSeconds and RetentionDays are plain ints, so omitted values arrive as 0. In
    /// UpdateSensorRequest the same members are nullable.
    /// </summary>
    public int PollIntervalSeconds { get; set; }
    public int RetentionDays { get; set; }
    public bool IsEnabled { get; set; }
}

public class UpdateSensorRequest
{
    public string? AliasName { get; set; }
    public string? Description { get; set; }
    public string? PinConfigJson { get; set; }
    public int? PollIntervalSeconds { get; set; }
    public int? RetentionDays { get; set; }
    public bool? IsEnabled { get; set; }
}

/// <summary>
/// One condition of a sensor alert rule or an output trigger rule.
/// </summary>
public class RuleConditionRequest
{
    /// <summary>
    /// The members match SensorAlertCondition and OutputSensorTriggerCondition one for one, without
    /// their own ids and rule ids. Which value members an operator reads is decided by the code
    /// that evaluates the rule.
    /// </summary>
    public int SensorChannelId { get; set; }
    public string Operator { get; set; } = string.Empty;
    public double? NumericValue { get; set; }
    public double? SecondNumericValue { get; set; }
    public bool? BooleanValue { get; set; }
    public string? TextValue { get; set; }
    /// <summary>
    /// SortOrder carries the position of the condition within its rule.
    /// </summary>
    public int SortOrder { get; set; }
}

public class CreateSensorAlertRuleRequest
{
    public string Name { get; set; } = string.Empty;
    public string? MatchMode { get; set; }
    public string? AlertType { get; set; }
    public string? EmailTo { get; set; }
    public string? EmailSubject { get; set; }
    public string? Message { get; set; }
    public int CooldownSeconds { get; set; }
    public bool IsEnabled { get; set; }
    /// <summary>
    /// The list defaults to empty, so a body without conditions yields an empty list, never null.
    /// </summary>
    public List<RuleConditionRequest> Conditions { get; set; } = new List<RuleConditionRequest>();
}

public class UpdateSensorAlertRuleRequest
{
    public string? Name { get; set; }
    public string? MatchMode { get; set; }
    public string? AlertType { get; set; }
    public string? EmailTo { get; set; }
    public string? EmailSubject { get; set; }
    public string? Message { get; set; }
    public int? CooldownSeconds { get; set; }
    public bool? IsEnabled { get; set; }
    /// <summary>
    /// Null here differs from an empty list: null leaves Conditions unset, while an empty list is a
    /// list of zero conditions.
    /// </summary>
    public List<RuleConditionRequest>? Conditions { get; set; }
}

public class CreateOutputTriggerRuleRequest
{
    public string Name { get; set; } = string.Empty;
    public string? MatchMode { get; set; }
    public string? Action { get; set; }
    public string? TriggerMode { get; set; }
    public int CooldownSeconds { get; set; }
    public bool IsEnabled { get; set; }
    public List<RuleConditionRequest> Conditions { get; set; } = new List<RuleConditionRequest>();
}

public class UpdateOutputTriggerRuleRequest
{
    public string? Name { get; set; }
    public string? MatchMode { get; set; }
    public string? Action { get; set; }
    public string? TriggerMode { get; set; }
    public int? CooldownSeconds { get; set; }
    public bool? IsEnabled { get; set; }
    public List<RuleConditionRequest>? Conditions { get; set; }
}

public class FlashRequest
{
    public bool State { get; set; }
}

public class RecordingRequest
{
    public bool Enabled { get; set; }
}

/// <summary>
/// Unlike the request shapes above, this one describes a stored recording frame and carries its
/// feed, role, type, size and success flag.
/// </summary>
public class VideoRecordingDto
{
    public int VideoRecordingFrameId { get; set; }
    public int VideoFeedId { get; set; }
    public int RoleId { get; set; }
    public string FeedName { get; set; } = string.Empty;
    public string FrameType { get; set; } = string.Empty;
    public DateTime CapturedAtUtc { get; set; }
    public string RelativePath { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    /// <summary>
    /// SizeBytes is a long, so frames above 2 GB do not overflow it.
    /// </summary>
    public long SizeBytes { get; set; }
    public bool IsSuccess { get; set; }
}
