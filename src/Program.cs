using System.Security.Claims;
using EvdeLia.Components;
using EvdeLia.Data;
using EvdeLia.Data.Seeders;
using EvdeLia.Hubs;
using EvdeLia.Services;
using EvdeLia.Services.Queues;
using EvdeLia.Services.Security;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);

// Written by the email settings page; the port it holds takes effect at the next start.
builder.Configuration.AddJsonFile(Path.Combine(Directory.GetCurrentDirectory(), "runtime-settings.json"), optional: true);

var webPort = builder.Configuration.GetValue<int?>("WebServer:Port") ?? 5233;
builder.WebHost.UseUrls($"http://0.0.0.0:{webPort}");
// Serves the framework's and the build's static assets when run from the build output in any environment.
builder.WebHost.UseStaticWebAssets();

var mediaOptions = new MediaStorageOptions
{
    AppDataPath = Path.GetFullPath(builder.Configuration["MediaStorage:AppDataPath"] ?? "App_Data"),
    MediaRootPath = Path.GetFullPath(builder.Configuration["MediaStorage:MediaRootPath"] ?? Path.Combine("App_Data", "media"))
};
Directory.CreateDirectory(mediaOptions.AppDataPath);
builder.Services.AddSingleton(mediaOptions);

var fileLogger = new FileLoggerProvider(Path.Combine(mediaOptions.AppDataPath, "logs"));
builder.Logging.AddProvider(fileLogger);
builder.Services.AddSingleton(fileLogger);

builder.Services.AddDataProtection()
    .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(mediaOptions.AppDataPath, "keys")));

builder.Services.AddDbContextFactory<AppDbContext>(options =>
    options.UseNpgsql(builder.Configuration.GetConnectionString("DefaultConnection")));
builder.Services.AddDbContextFactory<MediaDbContext>(options =>
    options.UseSqlite($"Data Source={Path.Combine(mediaOptions.AppDataPath, "media.db")}"));

builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options =>
    {
        options.LoginPath = "/login";
        options.AccessDeniedPath = "/login";
        // The API answers with the status code instead of sending its callers to the sign-in page.
        options.Events.OnRedirectToLogin = context =>
        {
            if (context.Request.Path.StartsWithSegments("/api")) context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            else context.Response.Redirect(context.RedirectUri);
            return Task.CompletedTask;
        };
        options.Events.OnRedirectToAccessDenied = context =>
        {
            if (context.Request.Path.StartsWithSegments("/api")) context.Response.StatusCode = StatusCodes.Status403Forbidden;
            else context.Response.Redirect(context.RedirectUri);
            return Task.CompletedTask;
        };
    });
builder.Services.AddAuthorization();
// Pages that change the boards name this policy; every user is an Admin, as the mobile API requires for changes.
builder.Services.AddAuthorizationBuilder().AddPolicy("ControlAccess", policy => policy.RequireRole("Admin"));
builder.Services.AddCascadingAuthenticationState();
builder.Services.AddHttpContextAccessor();
builder.Services.AddHttpClient();
builder.Services.AddMemoryCache();
builder.Services.AddSignalR();
builder.Services.AddControllers();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();

builder.Services.AddSingleton<ILicenseService, LicenseService>();
builder.Services.AddSingleton<IEmailService, EmailService>();
builder.Services.AddSingleton<IPasswordResetService, PasswordResetService>();
builder.Services.AddSingleton<BugReportService>();
builder.Services.AddScoped<AppThemeState>();
// A circuit starts in the saved mode: pages format their times before the layout's own load sets it, and do not
// re-render when it changes.
builder.Services.AddScoped(sp =>
{
    var state = new TimeDisplayState();
    using var db = sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
    state.SetMode(db.TimeDisplaySettings.AsNoTracking().Select(s => s.Mode).FirstOrDefault());
    return state;
});
builder.Services.AddScoped<TimeFormattingService>();
builder.Services.AddSingleton<RuleEvaluationQueue>();
builder.Services.AddSingleton<BoardKeyService>();
// One broker instance serves both as the hosted service and as the publisher the pages call.
builder.Services.AddSingleton<MqttBrokerService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<MqttBrokerService>());
builder.Services.AddSingleton<FirmwareTemplateService>();
builder.Services.AddSingleton<BaseSketchGeneratorService>();
builder.Services.AddSingleton<ArduinoCliService>();
// One build service queues the builds for the pages and runs them as the hosted service.
builder.Services.AddSingleton<FirmwareBuildService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<FirmwareBuildService>());
builder.Services.AddSingleton<SensorAlertEvaluator>();
builder.Services.AddSingleton<SensorConditionEvaluator>();
builder.Services.AddHostedService<RuleEvaluationWorker>();
builder.Services.AddSingleton<WeatherStationService>();
// One forecast worker runs the hourly forecast and serves the weather station's "Run Forecast Now".
builder.Services.AddSingleton<WeatherPredictionWorker>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<WeatherPredictionWorker>());
// Records and time-lapses the video feeds; the Video Feeds page captures its images through it too.
builder.Services.AddSingleton<VideoRecordingService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<VideoRecordingService>());
builder.Services.AddSingleton(TimeProvider.System);
// One schedule runner switches the outputs as the hosted service and is woken by the schedule pages.
builder.Services.AddSingleton<ScheduleRunner>();
builder.Services.AddSingleton<IScheduleWakeup>(sp => sp.GetRequiredService<ScheduleRunner>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<ScheduleRunner>());

var app = builder.Build();

EncryptedStringValueConverter.Configure(app.Services.GetRequiredService<IDataProtectionProvider>());

using (var scope = app.Services.CreateScope())
{
    using var db = scope.ServiceProvider.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
    db.Database.Migrate();
    SensorLibrarySeeder.Seed(db);
    StartupDataSeeder.Seed(db, app.Configuration["Admin:InitialPassword"], app.Logger);

    using var mediaDb = scope.ServiceProvider.GetRequiredService<IDbContextFactory<MediaDbContext>>().CreateDbContext();
    mediaDb.Database.EnsureCreated();
}

// Unhandled request exceptions go to the bug report service, which mails them while bug reports are on;
// the client gets a plain error. Active in every environment.
app.UseExceptionHandler(new ExceptionHandlerOptions
{
    ExceptionHandler = async context =>
    {
        var error = context.Features.Get<IExceptionHandlerPathFeature>();
        if (error != null)
            await context.RequestServices.GetRequiredService<BugReportService>()
                .TrySendAsync(error.Error, error.Path, context.User.Identity?.Name);

        context.Response.StatusCode = StatusCodes.Status500InternalServerError;
        context.Response.ContentType = "text/plain";
        await context.Response.WriteAsync("An unexpected error occurred.");
    }
});

// A page address no endpoint serves shows the NotFound page; API answers keep their own status and body,
// as the status code pages are switched off for their requests.
app.UseStatusCodePagesWithReExecute("/not-found", createScopeForStatusCodePages: true);
app.Use((context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/api"))
        context.Features.Get<IStatusCodePagesFeature>()!.Enabled = false;
    return next();
});
app.UseAuthentication();
app.UseAuthorization();
app.UseAntiforgery();

app.MapStaticAssets();
app.MapControllers();
app.MapHub<AutomationHub>("/hubs/automation");

// The sign-in form posts here with its antiforgery token; the rule matches the mobile login.
app.MapPost("/login", async ([FromForm] string? username, [FromForm] string? password, [FromForm] bool? rememberMe,
    [FromForm] string? returnUrl, HttpContext http, IDbContextFactory<AppDbContext> dbFactory) =>
{
    if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        return Results.LocalRedirect("/login?error=invalid");

    await using var db = await dbFactory.CreateDbContextAsync();
    var user = await db.AppUsers.FirstOrDefaultAsync(u => u.IsActive && (u.Username == username || u.Email == username));
    if (user == null || (user.LockoutEndUtc.HasValue && user.LockoutEndUtc.Value > DateTime.UtcNow))
        return Results.LocalRedirect("/login?error=invalid");

    if (!PasswordService.VerifyPassword(password, user.PasswordHash))
    {
        user.FailedLoginAttempts++;
        if (user.FailedLoginAttempts >= 5)
            user.LockoutEndUtc = DateTime.UtcNow.AddMinutes(15);
        await db.SaveChangesAsync();
        return Results.LocalRedirect("/login?error=invalid");
    }

    user.FailedLoginAttempts = 0;
    user.LockoutEndUtc = null;
    await db.SaveChangesAsync();

    var identity = new ClaimsIdentity(new[]
    {
        new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()),
        new Claim(ClaimTypes.Name, user.Username),
        new Claim(ClaimTypes.Email, user.Email),
        new Claim(ClaimTypes.Role, user.Role)
    }, CookieAuthenticationDefaults.AuthenticationScheme);

    await http.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity),
        new AuthenticationProperties { IsPersistent = rememberMe == true });

    return Results.LocalRedirect(!string.IsNullOrEmpty(returnUrl) && returnUrl.StartsWith('/') && !returnUrl.StartsWith("//") ? returnUrl : "/");
});

// The layout's logout form posts no token.
app.MapPost("/logout", async (HttpContext http) =>
{
    await http.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
    return Results.LocalRedirect("/login");
}).DisableAntiforgery();

app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode();

app.Run();
