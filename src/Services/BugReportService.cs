/*
 * Emails an exception report when the stored settings enable bug reporting, and swallows every
 * failure along the way so an error handler can await it without risk of a second exception.
 */
using Microsoft.EntityFrameworkCore;
using EvdeLia.Data;
using EvdeLia.Models;
using EvdeLia.Services;

namespace EvdeLia.Services
{
    public class BugReportService
    {
        private readonly IDbContextFactory<AppDbContext> _dbFactory;
        private readonly IEmailService _emailService;

        public BugReportService(IDbContextFactory<AppDbContext> dbFactory, IEmailService emailService)
        {
            _dbFactory = dbFactory;
            _emailService = emailService;
        }

        public async Task TrySendAsync(Exception ex, string? path, string? user)
        {
            try
            {
                using var db = await _dbFactory.CreateDbContextAsync();
                // Only the first settings row is read, without tracking. If no row exists or
                // IsEnabled is false, nothing is sent.
                var settings = await db.BugReportSettings.AsNoTracking().FirstOrDefaultAsync();

                if (settings != null && settings.IsEnabled)
                {
                    var subject = "A-HAP - Bug Report";
                    // Interpolating ex calls its ToString, which includes the stack trace and
                    // inner exceptions. A null path prints as empty text.
                    var body = $@"
Application: A-HAP
Time: {DateTime.UtcNow:u}
Path: {path}
User: {user ?? "Unknown"}

Exception:
{ex}
";

                    await _emailService.SendEmailAsync("bugs@reports.example", subject, body, false);
                }
            }
            catch
            {
                // bug reporting must never break the app
            }
        }
    }
}
