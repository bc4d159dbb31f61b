using EvdeLia.Data;
using EvdeLia.Models;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Services;

/// <summary>
/// The role online/offline e-mails that ManageRole's "Enable email alerts" turns on. Called after a
/// board heartbeat or offline message has saved Role.Status; mails the notification mailbox of the
/// email settings once for each status that differs from Role.LastEmailAlertStatus.
/// </summary>
public static class RoleStatusAlerts
{
    public static async Task SendIfChangedAsync(AppDbContext db, IEmailService emailService, Role role, ILogger logger)
    {
        if (!role.EmailNotificationsEnabled || role.LastEmailAlertStatus == role.Status)
            return;

        var settings = await db.EmailSettings.AsNoTracking().FirstOrDefaultAsync();
        if (settings is null || !settings.IsEnabled || string.IsNullOrWhiteSpace(settings.NotificationEmail))
            return;

        // The status is claimed in the row before sending, so two heartbeats at once mail it only once.
        var previousStatus = role.LastEmailAlertStatus;
        var claimed = await db.Roles
            .Where(r => r.RoleId == role.RoleId && r.LastEmailAlertStatus == previousStatus)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.LastEmailAlertStatus, role.Status));
        if (claimed == 0)
            return;

        var (success, message) = await emailService.SendRoleStatusAlertAsync(settings.NotificationEmail.Trim(), role.Name, role.Status);
        if (success)
            return;

        logger.LogWarning("Role {RoleId} status alert was not sent: {Message}", role.RoleId, message);
        await db.Roles
            .Where(r => r.RoleId == role.RoleId && r.LastEmailAlertStatus == role.Status)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.LastEmailAlertStatus, previousStatus));
    }
}
