using Microsoft.AspNetCore.SignalR;

namespace EvdeLia.Hubs;

/// <summary>
/// Pushes "SensorReadingsChanged" (the channel ids that got new readings) and "OutputsChanged" (a role id)
/// to open pages. Pages connect from the server side without the user's cookie, so it takes no sign-in.
/// </summary>
public class AutomationHub : Hub
{
}
