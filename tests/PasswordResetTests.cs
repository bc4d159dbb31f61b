/*
 * Tests password reset end to end, using an SMTP sink that captures the application's outgoing
 * mail. The forgot-password page must answer a known and an unknown address identically, and the
 * mailed link must reset the password exactly once. The stored token row must hold only a SHA-256
 * hex hash and expire after about an hour. A third test fills the email settings page, checks the
 * test-mail button and reads the saved web port back from runtime-settings.json in the working
 * directory.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Bunit;
using EvdeLia.Components.Pages;
using EvdeLia.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static EvdeLia.Tests.PageContext;

namespace EvdeLia.Tests;

/// <summary>
/// One AppFactory is shared by every test in the class, so users added by one test stay in the
/// database for the others, which is why each test seeds its own username.
/// </summary>
public class PasswordResetTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _factory;

    public PasswordResetTests(AppFactory factory) => _factory = factory;

    [Fact]
    public async Task Mailed_reset_link_sets_the_password_once_and_an_unknown_email_is_not_revealed()
    {
        using var smtp = new SmtpSink();
        await smtp.UseForAsync(_factory);
        await AddUserAsync(_factory, "ivan", "ivan-pass");
        using var ctx = Create(_factory);

        var forgot = ctx.Render<ForgotPassword>();
        await forgot.Find("#email").InputAsync(new ChangeEventArgs { Value = "nobody@example.test" });
        await forgot.Find(".send-btn").ClickAsync(new MouseEventArgs());
        // The whole message element, markup included, is kept for the unknown address. The known
        // address must then produce exactly the same output, so the page does not reveal which
        // addresses exist.
        var unknownAnswer = forgot.Find(".forgot-message").OuterHtml;
        await forgot.Find("#email").InputAsync(new ChangeEventArgs { Value = "ivan@example.test" });
        await forgot.Find(".send-btn").ClickAsync(new MouseEventArgs());
        Assert.Equal(unknownAnswer, forgot.Find(".forgot-message").OuterHtml);

        // Exactly one mail may have been captured, so the unknown address must not have sent any.
        var mail = Decode(Assert.Single(smtp.Messages));
        Assert.Equal("ivan@example.test A-HAP - Password Reset", Assert.Single(smtp.Mails));
        // The link is matched in the decoded body, because undecoded quoted-printable text would
        // show "=3D" after "token" instead of "=".
        var link = Regex.Match(mail, @"http://localhost/reset-password\?token=[\w-]+").Value;

        // The same link is used twice. The first reset succeeds and the new password signs in; the
        // second is refused with the invalid-token message and leaves the password unchanged.
        Assert.Contains("Your password has been reset.", await ResetThroughPageAsync(ctx, link, "ivan-new-pass"));
        Assert.True(await SignsInAsync(_factory, "ivan", "ivan-new-pass"));
        Assert.Contains(PasswordResetService.InvalidTokenMessage, await ResetThroughPageAsync(ctx, link, "ivan-third-pass"));
        Assert.False(await SignsInAsync(_factory, "ivan", "ivan-third-pass"));
    }

    [Fact]
    public async Task Token_is_stored_only_as_its_hash_and_refused_once_expired()
    {
        using var smtp = new SmtpSink();
        await smtp.UseForAsync(_factory);
        var jane = await AddUserAsync(_factory, "jane", "jane-pass");
        var service = _factory.Services.GetRequiredService<IPasswordResetService>();

        await service.SendResetEmailAsync("jane@example.test", "http://localhost");
        var token = Regex.Match(Decode(Assert.Single(smtp.Messages)), @"token=([\w-]+)").Groups[1].Value;

        await using var db = _factory.CreateDb();
        var row = await db.PasswordResetTokens.SingleAsync(t => t.UserId == jane.UserId);
        // Convert.ToHexString yields uppercase hex of the SHA-256 digest of the token's UTF-8
        // bytes, so a match shows the plain token is not what the row stores.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))), row.TokenHash);
        // A one-minute margin on either side of one hour allows for time spent between sending and
        // checking.
        Assert.InRange(row.ExpiresAtUtc, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));

        // Pushing the expiry one second into the past turns an otherwise unused token into an
        // expired one.
        row.ExpiresAtUtc = DateTime.UtcNow.AddSeconds(-1);
        await db.SaveChangesAsync();
        Assert.Equal((false, PasswordResetService.InvalidTokenMessage), await service.ResetPasswordAsync(token, "jane-new-pass"));
        // The refused reset must leave the old password working.
        Assert.True(await SignsInAsync(_factory, "jane", "jane-pass"));
    }

    [Fact]
    public async Task Email_settings_are_saved_with_the_web_port_and_a_test_mail_arrives()
    {
        using var smtp = new SmtpSink();
        using var ctx = Create(_factory, await FindUserAsync(_factory, "admin"));
        var page = ctx.Render<EmailSettings>();
        await page.FillAsync(("#smtpHost", "127.0.0.1"), ("#smtpPort", smtp.Port.ToString()), ("#encryptionMode", "None"),
            ("#authMode", "Password"), ("#senderName", "A-HAP Test"), ("#senderEmail", "ahap@example.test"), ("#username", "user"),
            ("#secret", "secret"), ("#isEnabled", "true"), ("#notificationEmail", ""), ("#webPort", "5399"));
        // The finally block deletes this file even when an assertion fails, so later runs start
        // without saved settings.
        var runtimeSettings = Path.Combine(Directory.GetCurrentDirectory(), "runtime-settings.json");
        try
        {
            await page.Find(".test-btn").ClickAsync(new MouseEventArgs());
            // With the notification mailbox empty, the test button reports the missing address
            // instead of sending.
            Assert.Contains("Enter a test / notification mailbox first.", page.Markup);

            await page.FillAsync(("#notificationEmail", "owner@example.test"));
            await page.Find(".test-btn").ClickAsync(new MouseEventArgs());
            Assert.Contains("Test email sent successfully to owner@example.test.", page.Markup);
            Assert.Equal("owner@example.test A-HAP - Test Email", Assert.Single(smtp.Mails));
            // The web port typed into the form, 5399, must appear in the written settings file.
            Assert.Contains("\"Port\": 5399", await File.ReadAllTextAsync(runtimeSettings));
        }
        finally
        {
            File.Delete(runtimeSettings);
        }
    }

    private static async Task<string> ResetThroughPageAsync(BunitContext ctx, string link, string password)
    {
        // Navigating first puts the token into the URI before ResetPassword renders. Both password
        // fields receive the same value so the confirmation matches.
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo(link);
        var page = ctx.Render<ResetPassword>();
        await page.Find("#password").InputAsync(new ChangeEventArgs { Value = password });
        await page.Find("#confirmPassword").InputAsync(new ChangeEventArgs { Value = password });
        await page.Find(".reset-btn").ClickAsync(new MouseEventArgs());
        return page.Find(".reset-message").TextContent;
    }

    /// <summary>Undoes the quoted-printable soft line breaks and '=' escapes of a mail body.</summary>
    private static string Decode(string message) => message.Replace("=\n", "").Replace("=3D", "=");
}
