/*
 * Tests the user-management pages by rendering them with bUnit inside a context from
 * PageContext.Create, which takes the program's services and the user who acts as signed in.
 * Helpers from the static PageContext import add users, look them up and check whether a name and
 * password sign in. Each test adds users with its own names, so tests sharing the database fixture
 * do not collide. Results are checked both in the rendered markup and in the database.
 */
using Bunit;
using EvdeLia.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static EvdeLia.Tests.PageContext;

namespace EvdeLia.Tests;

public class UserManagementTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _factory;

    public UserManagementTests(AppFactory factory) => _factory = factory;

    [Fact]
    public async Task Added_user_signs_in_and_a_second_user_of_that_name_is_refused()
    {
        // Acting as admin, the test fills AddUser's four fields and submits, which should create
        // an account that can sign in.
        using var ctx = Create(_factory, await FindUserAsync(_factory, "admin"));
        var page = ctx.Render<AddUser>();
        await page.FillAsync(("#username", "carol"), ("#email", "carol@example.test"), ("#password", "carol-pass"), ("#confirmPassword", "carol-pass"));
        await page.Find("form").SubmitAsync();

        // Success shows as navigation to the list, not as a message on the form.
        Assert.EndsWith("/settings/user-management", ctx.Services.GetRequiredService<NavigationManager>().Uri);
        Assert.True(await SignsInAsync(_factory, "carol", "carol-pass"));

        // AddUser is rendered again in the same context. The second submit reuses the username
        // with a different email, and the refusal appears on the form.
        page = ctx.Render<AddUser>();
        await page.FillAsync(("#username", "carol"), ("#email", "other@example.test"), ("#password", "other-pass"), ("#confirmPassword", "other-pass"));
        await page.Find("form").SubmitAsync();

        Assert.Contains("That username already exists.", page.Markup);
    }

    [Fact]
    public async Task Edit_keeps_the_password_when_left_blank_and_replaces_it_when_given()
    {
        var dave = await AddUserAsync(_factory, "dave", "dave-pass");
        using var ctx = Create(_factory, await FindUserAsync(_factory, "admin"));

        var page = ctx.Render<EditUser>(p => p.Add(x => x.UserId, dave.UserId));
        // Only the email is filled. Leaving the password fields blank keeps the stored password,
        // so the old one still signs in.
        await page.FillAsync(("#email", "dave2@example.test"));
        await page.Find("form").SubmitAsync();
        Assert.Equal("dave2@example.test", (await FindUserAsync(_factory, "dave"))!.Email);
        Assert.True(await SignsInAsync(_factory, "dave", "dave-pass"));

        page = ctx.Render<EditUser>(p => p.Add(x => x.UserId, dave.UserId));
        await page.FillAsync(("#password", "dave-new-pass"), ("#confirmPassword", "dave-new-pass"));
        await page.Find("form").SubmitAsync();
        Assert.True(await SignsInAsync(_factory, "dave", "dave-new-pass"));
        // After the replacement, the old password no longer signs in.
        Assert.False(await SignsInAsync(_factory, "dave", "dave-pass"));
    }

    [Fact]
    public async Task List_searches_sorts_and_deletes_but_not_admin_or_oneself()
    {
        var eve = await AddUserAsync(_factory, "eve", "eve-pass");
        await AddUserAsync(_factory, "frank", "frank-pass");
        // The test acts as a user it added itself, so both that user's own row and the admin row
        // show a disabled delete button.
        using var ctx = Create(_factory, eve);
        var page = ctx.Render<UserManagement>();
        // Waits until the list has loaded and rendered its rows before querying them.
        page.WaitForElement(".delete-btn");
        // Finds the desktop table row whose name cell matches exactly; Single fails if the name is
        // missing or appears twice.
        AngleSharp.Dom.IElement Row(string name) =>
            page.FindAll(".desktop-user-list tbody tr").Single(r => r.QuerySelector(".user-name")!.TextContent == name);

        Assert.True(Row("admin").QuerySelector(".delete-btn")!.HasAttribute("disabled"));
        Assert.True(Row("eve").QuerySelector(".delete-btn")!.HasAttribute("disabled"));

        // Searching "FRA" finds "frank", so matching ignores case. Clearing the box then restores
        // the full list before sorting.
        await page.Find(".search-box").InputAsync(new ChangeEventArgs { Value = "FRA" });
        Assert.Equal("frank", Assert.Single(page.FindAll(".desktop-user-list .user-name")).TextContent);
        await page.Find(".search-box").InputAsync(new ChangeEventArgs { Value = "" });
        // One click on the second column header leaves the names in descending ordinal order.
        await page.FindAll(".desktop-user-list th")[1].ClickAsync(new MouseEventArgs());
        var names = page.FindAll(".desktop-user-list .user-name").Select(e => e.TextContent).ToList();
        Assert.Equal(names.OrderByDescending(n => n, StringComparer.Ordinal), names);

        // Deleting takes two clicks, first the delete button and then the confirm button in the
        // same row. The row is looked up again for the second click.
        await Row("frank").QuerySelector(".delete-btn")!.ClickAsync(new MouseEventArgs());
        await Row("frank").QuerySelector(".confirm-delete-btn")!.ClickAsync(new MouseEventArgs());

        Assert.Contains("User 'frank' deleted successfully.", page.Markup);
        Assert.Null(await FindUserAsync(_factory, "frank"));
    }

    [Fact]
    public async Task A_user_gone_before_the_confirmation_is_reported_after_the_reload()
    {
        var gina = await AddUserAsync(_factory, "gina", "gina-pass");
        using var ctx = Create(_factory, await FindUserAsync(_factory, "admin"));
        var page = ctx.Render<UserManagement>();
        page.WaitForElement(".delete-btn");
        var row = page.FindAll(".desktop-user-list tbody tr").Single(r => r.QuerySelector(".user-name")!.TextContent == "gina");
        await row.QuerySelector(".delete-btn")!.ClickAsync(new MouseEventArgs());

        // The row is deleted straight from the database between the first click and the
        // confirmation, so the page's delete finds nothing and says so.
        await using (var db = _factory.CreateDb())
            await db.AppUsers.Where(u => u.UserId == gina.UserId).ExecuteDeleteAsync();
        await page.Find(".confirm-delete-btn").ClickAsync(new MouseEventArgs());

        Assert.Equal("User not found.", page.Find(".message").TextContent);
    }

    [Fact]
    public async Task Own_password_changes_only_with_the_right_current_password()
    {
        var hana = await AddUserAsync(_factory, "hana", "hana-pass");
        using var ctx = Create(_factory, hana);
        var page = ctx.Render<MySecurity>();

        // After the failed attempt, the new-password fields keep their values, so the second
        // submit only corrects the current password.
        await page.FillAsync(("#currentPassword", "wrong-pass"), ("#newPassword", "hana-new-pass"), ("#confirmPassword", "hana-new-pass"));
        await page.Find("form").SubmitAsync();
        Assert.Contains("The current password is incorrect.", page.Markup);

        await page.FillAsync(("#currentPassword", "hana-pass"));
        await page.Find("form").SubmitAsync();
        Assert.Contains("Your password was updated successfully.", page.Markup);
        Assert.True(await SignsInAsync(_factory, "hana", "hana-new-pass"));
    }
}
