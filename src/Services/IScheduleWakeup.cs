namespace EvdeLia.Services;

/// <summary>
/// Wakes the schedule runner after schedules or their sensor conditions were saved, so it reads
/// them at once instead of at its next minute.
/// </summary>
public interface IScheduleWakeup
{
    void Signal();
}
