using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;

namespace EvdeLia.Tests;

/// <summary>
/// A browser-like client: keeps cookies, does not follow redirects, signs in through the login form.
/// </summary>
public static class WebClient
{
    public static HttpClient Create(AppFactory factory) =>
        factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = true });

    /// <summary>Posts the sign-in form with the antiforgery token the login page hands out.</summary>
    public static async Task<HttpResponseMessage> PostLoginAsync(HttpClient client, string username, string password)
    {
        var page = await client.GetStringAsync("/login");
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value;
        return await client.PostAsync("/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["__RequestVerificationToken"] = token,
            ["Username"] = username,
            ["Password"] = password,
            ["ReturnUrl"] = ""
        }));
    }

    public static async Task<HttpClient> SignedInAsync(AppFactory factory)
    {
        var client = Create(factory);
        var response = await PostLoginAsync(client, "admin", AppFactory.AdminPassword);
        Assert.Equal("/", response.Headers.Location?.OriginalString);
        return client;
    }
}
