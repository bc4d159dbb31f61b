/*
 * Checks that an exception thrown while handling a request gives a plain 500 answer, and that a
 * report mail goes out only while the stored bug-report setting is on. Each run replaces the
 * settings rows, points the app at an SmtpSink, posts a login form that fails inside the database
 * query, and then reads what the sink captured.
 */
using System.Net;
using System.Text.RegularExpressions;
using EvdeLia.Models;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Tests;

public class BugReportTests : IClassFixture<AppFactory>, IDisposable
{
    private readonly AppFactory _factory;
    /// <summary>
    /// xUnit creates a new class instance for every test, so each test gets its own sink, which
    /// Dispose releases.
    /// </summary>
    private readonly SmtpSink _smtp = new();

    public BugReportTests(AppFactory factory) => _factory = factory;

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_request_that_throws_sends_a_report_mail_only_while_bug_reports_are_on(bool enabled)
    {
        await _smtp.UseForAsync(_factory);
        await using (var db = _factory.CreateDb())
        {
            // All settings rows are deleted first, so the single row added here is the one the app
            // reads.
            await db.BugReportSettings.ExecuteDeleteAsync();
            db.BugReportSettings.Add(new BugReportSettings { IsEnabled = enabled, UpdatedAtUtc = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }

        // A NUL in the user name (sent as multipart, which is not URL-decoded) makes PostgreSQL reject the sign-in query.
        var client = WebClient.Create(_factory);
        // The antiforgery token is read from the hidden field on the login page and sent back with
        // the form, so the post reaches the sign-in handler.
        var token = Regex.Match(await client.GetStringAsync("/login"), "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value;
        var response = await client.PostAsync("/login", new MultipartFormDataContent
        {
            { new StringContent(token), "__RequestVerificationToken" },
            { new StringContent("ad\0min"), "Username" },
            { new StringContent("x"), "Password" }
        });

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal("An unexpected error occurred.", await response.Content.ReadAsStringAsync());
        // The mail is sent before the answer.
        Assert.Equal(enabled ? new[] { "bugs@reports.example A-HAP - Bug Report" } : Array.Empty<string>(), _smtp.Mails);
        if (enabled)
            Assert.Contains("Path: /login", _smtp.Messages[0].Replace("=\n", "")); // quoted-printable soft breaks
    }

    public void Dispose() => _smtp.Dispose();
}
