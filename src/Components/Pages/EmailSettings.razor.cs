/*
 * Renders an authenticated page that edits the stored SMTP configuration and the web server port,
 * building its markup by hand with a RenderTreeBuilder. On initialization LoadSettingsAsync copies
 * the first EmailSettings row, plus the port read from runtime-settings.json, into Model and keeps
 * a separate copy in OriginalModel. Inputs write back into Model through binders. Save and Send
 * Test both run ValidateModel, then SaveSettingsAsync, which writes the row and the JSON file and
 * refreshes the copy. Reset copies that snapshot back, and the Message/IsErrorMessage pair carries
 * each outcome to the banner above the form.
 */
using EvdeLia.Data;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Text.Json;

namespace EvdeLia.Components.Pages;

/// <summary>
/// Requires an authenticated user and applies the nested attribute declared at the end of the
/// class, so the component renders in interactive server mode and its click and change callbacks
/// run on the server.
/// </summary>
[Authorize]
[Route("/settings/email-settings")]
[EmailSettings.InteractiveServerRenderModeAttribute]
public class EmailSettings : ComponentBase
{
    /// <summary>
    /// Used only by the test-email path, after the settings have been saved.
    /// </summary>
    [Inject] private IEmailService EmailService { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Each load and each save creates its own short-lived context and disposes it at the end of
    /// the method, rather than holding one context for the component's lifetime.
    /// </summary>
    [Inject] private IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;

    /// <summary>
    /// Model is the live edit buffer that every input binds to. OriginalModel holds the last loaded
    /// or saved values for Reset. Clone keeps them as distinct instances, so editing Model never
    /// changes the snapshot.
    /// </summary>
    private EmailSettingsInputModel Model = new();
    private EmailSettingsInputModel OriginalModel = new();

    /// <summary>
    /// Starts true so the first render, which happens before OnInitializedAsync finishes, shows the
    /// loading text instead of a form bound to default values.
    /// </summary>
    private bool IsLoading = true;
    private bool IsSaving;
    private bool IsSendingTest;
    private bool IsErrorMessage;
    private string? Message;

    /// <summary>
    /// Disables all three buttons while either operation runs. During Send Test both flags are set
    /// at once, because SaveSettingsAsync raises IsSaving inside the test flow.
    /// </summary>
    private bool Busy => IsSaving || IsSendingTest;

    /// <summary>
    /// Only the exact value "AppPassword" selects the app-password label; any other mode, including
    /// an unknown stored one, shows "SMTP Password".
    /// </summary>
    private string SecretLabel =>
        Model.AuthMode == "AppPassword" ? "App Password" : "SMTP Password";

    /// <summary>
    /// Adapts the bool to the string-valued select. The setter compares case-insensitively, so
    /// "TRUE" enables, while "false", an empty string or any other text disables.
    /// </summary>
    private string IsEnabledString
    {
        get => Model.IsEnabled ? "true" : "false";
        set => Model.IsEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sequence numbers are fixed constants per call site so the renderer's diff can match frames
    /// between renders. The regions at 6 and 11 give the helper methods their own numbering space,
    /// which lets them restart at 0 without clashing with the numbers used here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Email & Network Settings")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "email-settings-page");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "email-settings-card");

        builder.OpenRegion(6);
        BuildHeader(builder);
        builder.CloseRegion();

        // The banner appears only for a non-blank Message, and its CSS class is picked from
        // IsErrorMessage.
        if (!string.IsNullOrWhiteSpace(Message))
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "message " + (IsErrorMessage ? "error-message" : "success-message"));
            builder.AddContent(9, Message);
            builder.CloseElement();
        }

        // While loading, the whole form is replaced by the loading text, so no binder can write
        // into a Model that is about to be replaced.
        if (IsLoading)
        {
            builder.AddMarkupContent(10, "<div class=\"message\">Loading settings...</div>");
        }
        else
        {
            builder.OpenRegion(11);
            BuildForm(builder);
            builder.CloseRegion();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits static breadcrumb and title markup, plus a Back button wired to GoBack.
    /// </summary>
    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "header");
        builder.AddMarkupContent(2,
            "<div><div class=\"breadcrumb\"><a href=\"/\">Home</a>\n" +
            "<span class=\"sep\">›</span>\n" +
            "<a href=\"/settings\">Settings</a>\n" +
            "<span class=\"sep\">›</span>\n" +
            "<span>Email & Network Settings</span></div>\n" +
            "<h1>Email & Network Settings</h1>\n" +
            "<p class=\"subtitle\">Configure SMTP settings for emails and the web server port used by the application.</p></div>\n");

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "back-btn");
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddContent(7, "Back to Settings");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Each field gets a distinct sequence number, which its helper wraps in a region. The setter
    /// lambdas read the Model field when they run, so after Reset or a reload they write into the
    /// new instance rather than a replaced one.
    /// </summary>
    private void BuildForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "details-grid");

        BuildTextField(builder, 2, "smtpHost", "SMTP Host", Model.SmtpHost, value => Model.SmtpHost = value);
        BuildNumberField(builder, 3, "smtpPort", "SMTP Port", Model.SmtpPort, value => Model.SmtpPort = value);
        BuildSelectField(builder, 4, "encryptionMode", "Encryption Mode", Model.EncryptionMode, value => Model.EncryptionMode = value,
            ("None", "None"), ("SslTls", "SSL/TLS"), ("StartTls", "STARTTLS"));
        BuildSelectField(builder, 5, "authMode", "Authentication Mode", Model.AuthMode, value => Model.AuthMode = value,
            ("Password", "Password"), ("AppPassword", "App Password"));
        BuildTextField(builder, 6, "senderName", "Sender Name", Model.SenderName, value => Model.SenderName = value);
        BuildTextField(builder, 7, "senderEmail", "Sender Email", Model.SenderEmail, value => Model.SenderEmail = value);
        BuildTextField(builder, 8, "username", "SMTP Username", Model.Username, value => Model.Username = value);
        // The password type masks the text. Autocomplete "new-password" tells browsers not to fill
        // in stored credentials. The label follows SecretLabel, so it changes on the next render
        // after the auth mode changes.
        BuildTextField(builder, 9, "secret", SecretLabel, Model.Secret, value => Model.Secret = value,
            type: "password", autocomplete: "new-password");
        // Routed through IsEnabledString because the select exchanges strings, while the model
        // holds a bool.
        BuildSelectField(builder, 10, "isEnabled", "Email Sending", IsEnabledString, value => IsEnabledString = value,
            ("true", "Enabled"), ("false", "Disabled"));
        BuildTextField(builder, 11, "notificationEmail", "Test / Notification Mailbox", Model.NotificationEmail, value => Model.NotificationEmail = value,
            hint: "Used for Send Test Email and role online/offline alerts.");
        // Unlike the other fields, WebPort is persisted to runtime-settings.json, not to the
        // database row.
        BuildNumberField(builder, 12, "webPort", "Web Server Port", Model.WebPort, value => Model.WebPort = value,
            hint: "Restart the application after changing this port.");

        builder.CloseElement();

        builder.AddMarkupContent(13,
            "<div class=\"info-panel\" style=\"margin-bottom: 18px;\">" +
            "<div><strong>Recommended for Gmail:</strong> smtp.gmail.com / port 587 / STARTTLS / App Password</div>\n" +
            "<div>Use the full Gmail address as both Sender Email and SMTP Username.</div>\n" +
            "<div style=\"margin-top: 8px;\"><strong>Notification Mailbox:</strong> This is used for both test emails and role status alerts.</div>\n" +
            "<div style=\"margin-top: 8px;\"><strong>Web Port:</strong> This is read on application startup, so a restart is required after changing it.</div></div>");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "action-row");

        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "class", "save-btn");
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveClickedAsync));
        // Bound to Busy, so a second click cannot start an overlapping save or send.
        builder.AddAttribute(20, "disabled", Busy);
        builder.AddContent(21, IsSaving ? "Saving..." : "Save Settings");
        builder.CloseElement();

        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "type", "button");
        builder.AddAttribute(24, "class", "test-btn");
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAndSendTestEmailAsync));
        builder.AddAttribute(26, "disabled", Busy);
        builder.AddContent(27, IsSendingTest ? "Sending Test..." : "Send Test Email");
        builder.CloseElement();

        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "type", "button");
        builder.AddAttribute(30, "class", "reset-btn");
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetForm));
        builder.AddAttribute(32, "disabled", Busy);
        builder.AddContent(33, "Reset");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds a labelled text input inside its own region, so the inner sequence numbers can
    /// restart at 0. The value is formatted with BindConverter, and the onchange binder converts
    /// the posted string back and calls setValue. SetUpdatesAttributeName("value") tells the
    /// renderer that this binder owns the value attribute, which keeps it in step with what the
    /// browser holds.
    /// </summary>
    private void BuildTextField(RenderTreeBuilder builder, int sequence, string id, string label, string value, Action<string> setValue,
        string? type = null, string autocomplete = "off", string? hint = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "detail-box");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "for", id);
        builder.AddContent(4, label);
        builder.CloseElement();

        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "id", id);
        // When no type is given, the attribute is omitted and the browser treats the input as
        // plain text.
        if (type != null)
            builder.AddAttribute(7, "type", type);
        builder.AddAttribute(8, "class", "form-input");
        builder.AddAttribute(9, "autocomplete", autocomplete);
        builder.AddAttribute(10, "value", BindConverter.FormatValue(value));
        // The binder fires on change, meaning when the input is committed rather than on each
        // keystroke, so Model lags behind typing until focus leaves the field.
        builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        // Hint frames use constant sequence numbers whether or not they are emitted, so toggling a
        // hint does not disturb the matching of the surrounding frames.
        if (hint != null)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "field-hint");
            builder.AddContent(14, hint);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Like BuildTextField, but formats and parses with the invariant culture, so the string
    /// exchanged with the number input does not depend on the server's current culture.
    /// </summary>
    private void BuildNumberField(RenderTreeBuilder builder, int sequence, string id, string label, int value, Action<int> setValue,
        string? hint = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "detail-box");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "for", id);
        builder.AddContent(4, label);
        builder.CloseElement();

        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "id", id);
        builder.AddAttribute(7, "class", "form-input");
        builder.AddAttribute(8, "type", "number");
        builder.AddAttribute(9, "autocomplete", "off");
        builder.AddAttribute(10, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        if (hint != null)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "field-hint");
            builder.AddContent(14, hint);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Builds a labelled select whose options are emitted in the order given. The current choice
    /// comes from the value attribute on the select itself, not from a selected flag on an option.
    /// </summary>
    private void BuildSelectField(RenderTreeBuilder builder, int sequence, string id, string label, string value, Action<string> setValue,
        params (string Value, string Text)[] options)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "detail-box");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "for", id);
        builder.AddContent(4, label);
        builder.CloseElement();

        builder.OpenElement(5, "select");
        builder.AddAttribute(6, "id", id);
        builder.AddAttribute(7, "class", "form-select");
        builder.AddAttribute(8, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
        builder.SetUpdatesAttributeName("value");

        // Each pass reuses sequence numbers 10 to 12, which is the usual pattern for frames
        // produced inside a loop.
        foreach (var option in options)
        {
            builder.OpenElement(10, "option");
            builder.AddAttribute(11, "value", option.Value);
            builder.AddContent(12, option.Text);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadSettingsAsync();
    }

    /// <summary>
    /// Has three outcomes: a row is found, no row exists, or an exception is thrown. Each outcome
    /// replaces both Model and OriginalModel, and the finally block always clears IsLoading.
    /// WebPort always comes from the file, never from the database.
    /// </summary>
    private async Task LoadSettingsAsync()
    {
        IsLoading = true;
        Message = null;
        IsErrorMessage = false;

        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            // Takes whichever row the query returns first, with no ordering. AsNoTracking fits
            // here because the entity is only copied into Model and is never saved from this
            // context.
            var settings = await db.EmailSettings
                .AsNoTracking()
                .FirstOrDefaultAsync();

            if (settings == null)
            {
                // Falls back to the model defaults and leaves EmailSettingsId at 0, which
                // SaveSettingsAsync later uses as its lookup key.
                Model = new EmailSettingsInputModel
                {
                    WebPort = LoadPortFromFile()
                };

                OriginalModel = Clone(Model);

                Message = "Email settings record not found.";
                IsErrorMessage = true;
                return;
            }

            // Null strings become empty so the Trim calls in SaveSettingsAsync have a string to
            // work on. Blank modes fall back to "StartTls" and "AppPassword", which match the
            // model defaults and existing select options.
            Model = new EmailSettingsInputModel
            {
                EmailSettingsId = settings.EmailSettingsId,
                SmtpHost = settings.SmtpHost ?? string.Empty,
                SmtpPort = settings.SmtpPort,
                EncryptionMode = string.IsNullOrWhiteSpace(settings.EncryptionMode)
                    ? "StartTls"
                    : settings.EncryptionMode,
                AuthMode = string.IsNullOrWhiteSpace(settings.AuthMode)
                    ? "AppPassword"
                    : settings.AuthMode,
                SenderName = settings.SenderName ?? string.Empty,
                SenderEmail = settings.SenderEmail ?? string.Empty,
                Username = settings.Username ?? string.Empty,
                Secret = settings.Secret ?? string.Empty,
                IsEnabled = settings.IsEnabled,
                NotificationEmail = settings.NotificationEmail ?? string.Empty,
                WebPort = LoadPortFromFile()
            };

            OriginalModel = Clone(Model);
        }
        catch (Exception ex)
        {
            Message = $"Failed to load settings: {ex.Message}";
            IsErrorMessage = true;

            // Even after a failure, the form gets defaults and a file-based port, so the page
            // still renders an editable form under the error banner.
            Model = new EmailSettingsInputModel
            {
                WebPort = LoadPortFromFile()
            };

            OriginalModel = Clone(Model);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Validation runs first, and a failure is shown without touching the database.
    /// </summary>
    private async Task SaveClickedAsync()
    {
        Message = null;
        IsErrorMessage = false;

        var validationError = ValidateModel();
        if (validationError != null)
        {
            Message = validationError;
            IsErrorMessage = true;
            return;
        }

        await SaveSettingsAsync(showSuccessMessage: true);
    }

    /// <summary>
    /// Validates everything first, then requires a well-formed mailbox, then saves without a
    /// success message. If the save fails, its error message remains and no email is sent.
    /// Otherwise the service is called with the trimmed address, and its result replaces the
    /// banner.
    /// </summary>
    private async Task SaveAndSendTestEmailAsync()
    {
        Message = null;
        IsErrorMessage = false;

        var validationError = ValidateModel();
        if (validationError != null)
        {
            Message = validationError;
            IsErrorMessage = true;
            return;
        }

        // ValidateModel accepts a blank mailbox, so this path needs its own presence check.
        if (string.IsNullOrWhiteSpace(Model.NotificationEmail))
        {
            Message = "Enter a test / notification mailbox first.";
            IsErrorMessage = true;
            return;
        }

        var testAddressValidator = new EmailAddressAttribute();
        if (!testAddressValidator.IsValid(Model.NotificationEmail.Trim()))
        {
            Message = "Enter a valid test / notification mailbox.";
            IsErrorMessage = true;
            return;
        }

        // Set only after all checks pass, so a rejected attempt never shows the "Sending Test..."
        // label.
        IsSendingTest = true;

        try
        {
            var saved = await SaveSettingsAsync(showSuccessMessage: false);
            if (!saved)
                return;

            var targetEmail = Model.NotificationEmail.Trim();
            var (success, error) = await EmailService.SendTestEmailAsync(targetEmail);

            Message = success
                ? $"Test email sent successfully to {targetEmail}."
                : $"Test email failed: {error}";

            IsErrorMessage = !success;
        }
        catch (Exception ex)
        {
            Message = $"Test email failed: {ex.Message}";
            IsErrorMessage = true;
        }
        finally
        {
            IsSendingTest = false;
            // The re-render is requested after the flag is cleared, so the buttons re-enable in
            // the same render that shows the result.
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Returns the first failing rule in a fixed order, or null when all pass. For example, an
    /// empty host together with port 0 reports only "SMTP Host is required." Both ports must lie in
    /// 1 to 65535. Email formats are checked with EmailAddressAttribute on trimmed text, and the
    /// mailbox is checked only when it is non-blank.
    /// </summary>
    private string? ValidateModel()
    {
        if (string.IsNullOrWhiteSpace(Model.SmtpHost))
            return "SMTP Host is required.";

        if (Model.SmtpPort < 1 || Model.SmtpPort > 65535)
            return "Enter a valid SMTP port.";

        if (string.IsNullOrWhiteSpace(Model.EncryptionMode))
            return "Encryption Mode is required.";

        if (string.IsNullOrWhiteSpace(Model.AuthMode))
            return "Authentication Mode is required.";

        if (string.IsNullOrWhiteSpace(Model.SenderName))
            return "Sender Name is required.";

        if (string.IsNullOrWhiteSpace(Model.SenderEmail))
            return "Sender Email is required.";

        var senderValidator = new EmailAddressAttribute();
        if (!senderValidator.IsValid(Model.SenderEmail.Trim()))
            return "Enter a valid sender email address.";

        if (string.IsNullOrWhiteSpace(Model.Username))
            return "SMTP Username is required.";

        if (string.IsNullOrWhiteSpace(Model.Secret))
            return "SMTP Password / App Password is required.";

        if (!string.IsNullOrWhiteSpace(Model.NotificationEmail))
        {
            var notificationValidator = new EmailAddressAttribute();
            if (!notificationValidator.IsValid(Model.NotificationEmail.Trim()))
                return "Enter a valid test / notification mailbox.";
        }

        if (Model.WebPort < 1 || Model.WebPort > 65535)
            return "Enter a valid web server port.";

        return null;
    }

    /// <summary>
    /// Loads the tracked row by Model.EmailSettingsId, copies the form into it, and saves. It then
    /// writes the port file and refreshes the snapshot. The result tells the caller whether to
    /// continue, and the caller chooses whether a success message is shown.
    /// </summary>
    private async Task<bool> SaveSettingsAsync(bool showSuccessMessage)
    {
        Message = null;
        IsErrorMessage = false;
        IsSaving = true;

        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            var settings = await db.EmailSettings
                .FirstOrDefaultAsync(x => x.EmailSettingsId == Model.EmailSettingsId);

            if (settings == null)
            {
                Message = "Email settings record not found.";
                IsErrorMessage = true;
                return false;
            }

            // String fields are stored trimmed, so surrounding spaces entered in the form are not
            // persisted.
            settings.SmtpHost = Model.SmtpHost.Trim();
            settings.SmtpPort = Model.SmtpPort;
            settings.EncryptionMode = Model.EncryptionMode.Trim();
            settings.AuthMode = Model.AuthMode.Trim();
            settings.SenderName = Model.SenderName.Trim();
            settings.SenderEmail = Model.SenderEmail.Trim();
            settings.Username = Model.Username.Trim();
            // The secret is stored exactly as entered, without trimming, so spaces that belong to
            // it are kept.
            settings.Secret = Model.Secret;
            settings.IsEnabled = Model.IsEnabled;
            settings.NotificationEmail = Model.NotificationEmail.Trim();
            // The timestamp is taken in UTC at save time, not when the form was edited.
            settings.UpdatedAtUtc = DateTime.UtcNow;

            await db.SaveChangesAsync();
            // The port file is written only after the database save succeeds, and any exception it
            // raises falls into the catch below.
            SavePortToFile(Model.WebPort);

            // The snapshot is refreshed only on success, so Reset afterwards returns to the values
            // just saved rather than the values first loaded.
            OriginalModel = Clone(Model);

            if (showSuccessMessage)
            {
                Message = "Settings saved successfully. Restart the application to apply port changes.";
                IsErrorMessage = false;
            }

            return true;
        }
        catch (Exception ex)
        {
            Message = $"Failed to save settings: {ex.Message}";
            IsErrorMessage = true;
            return false;
        }
        finally
        {
            IsSaving = false;
            // Marshals the re-render onto the component's dispatcher so the cleared IsSaving flag
            // and the message are shown.
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Reads WebServer.Port from runtime-settings.json in the current directory. A missing file, a
    /// missing property, malformed JSON or a non-integer value all return the 5233 fallback,
    /// because GetInt32 and Parse throw into the catch. For example, {"WebServer":{"Port":70000}}
    /// parses but fails the range check, so it also returns 5233.
    /// </summary>
    private int LoadPortFromFile()
    {
        try
        {
            var path = Path.Combine(Directory.GetCurrentDirectory(), "runtime-settings.json");
            if (!File.Exists(path))
                return 5233;

            var json = File.ReadAllText(path);
            using var doc = JsonDocument.Parse(json);

            if (doc.RootElement.TryGetProperty("WebServer", out var webServer) &&
                webServer.TryGetProperty("Port", out var portElement))
            {
                var port = portElement.GetInt32();
                if (port >= 1 && port <= 65535)
                    return port;
            }
        }
        catch
        {
            // ignore and fall back
        }

        return 5233;
    }

    /// <summary>
    /// Serializes an anonymous object whose property names match the WebServer.Port path that
    /// LoadPortFromFile reads. It overwrites the whole file with just that value, indented. Write
    /// errors are not caught here.
    /// </summary>
    private void SavePortToFile(int port)
    {
        var path = Path.Combine(Directory.GetCurrentDirectory(), "runtime-settings.json");

        var payload = new
        {
            WebServer = new
            {
                Port = port
            }
        };

        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        File.WriteAllText(path, json);
    }

    /// <summary>
    /// Restores the last loaded or saved values from a fresh copy and clears the banner. The
    /// database is not touched.
    /// </summary>
    private void ResetForm()
    {
        Message = null;
        IsErrorMessage = false;
        Model = Clone(OriginalModel);
    }

    private void GoBack()
    {
        Nav.NavigateTo("/settings");
    }

    /// <summary>
    /// A field-by-field copy. Every member is an int, a bool or an immutable string, so the copy
    /// shares nothing mutable with its source. A property added to the model must be added here as
    /// well as in the load and save mappings.
    /// </summary>
    private static EmailSettingsInputModel Clone(EmailSettingsInputModel source)
    {
        return new EmailSettingsInputModel
        {
            EmailSettingsId = source.EmailSettingsId,
            SmtpHost = source.SmtpHost,
            SmtpPort = source.SmtpPort,
            EncryptionMode = source.EncryptionMode,
            AuthMode = source.AuthMode,
            SenderName = source.SenderName,
            SenderEmail = source.SenderEmail,
            Username = source.Username,
            Secret = source.Secret,
            IsEnabled = source.IsEnabled,
            NotificationEmail = source.NotificationEmail,
            WebPort = source.WebPort
        };
    }

    /// <summary>
    /// These defaults apply whenever the settings row is missing or loading fails.
    /// </summary>
    private sealed class EmailSettingsInputModel
    {
        public int EmailSettingsId { get; set; }
        public string SmtpHost { get; set; } = string.Empty;
        public int SmtpPort { get; set; } = 587;
        public string EncryptionMode { get; set; } = "StartTls";
        public string AuthMode { get; set; } = "AppPassword";
        public string SenderName { get; set; } = "A-HAP";
        public string SenderEmail { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string Secret { get; set; } = string.Empty;
        public bool IsEnabled { get; set; }
        public string NotificationEmail { get; set; } = string.Empty;
        public int WebPort { get; set; } = 5233;
    }

    /// <summary>
    /// Supplies the interactive server render mode through the RenderModeAttribute base class,
    /// whose Mode member this override provides.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
