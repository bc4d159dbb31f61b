/*
 * Renders and runs the settings page as a server-interactive component. The page shows static
 * links to other settings pages and editable cards for colour theme, time display, bug reporting,
 * board WiFi and the Arduino CLI toolchain. OnInitializedAsync loads each stored setting,
 * inserting a default row when none exists, then checks the CLI state. Each button handler opens
 * its own short-lived database context, saves, and then updates the page fields and any shared
 * theme or time state. All handlers write their result to one shared Message banner.
 */
using EvdeLia.Data;
using EvdeLia.Models;
using EvdeLia.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Components.Pages
{
    /// <summary>
    /// Only authenticated users reach this page. The nested attribute below sets interactive server
    /// rendering, so button clicks and input changes run as handlers on the server.
    /// </summary>
    [Authorize]
    [Route("/settings")]
    [Settings.InteractiveServerRenderModeAttribute]
    public class Settings : ComponentBase
    {
        /// <summary>
        /// Reports CLI install state and runs download and core-install jobs, sending progress
        /// lines through the callback it is given.
        /// </summary>
        [Inject] private ArduinoCliService ArduinoCli { get; set; } = default!;
        /// <summary>
        /// Shared time-mode state; the page pushes the loaded or saved mode into it so other views
        /// can read the same choice.
        /// </summary>
        [Inject] private TimeDisplayState TimeMode { get; set; } = default!;
        /// <summary>
        /// Shared theme state, kept in step with the stored scheme after each load and save.
        /// </summary>
        [Inject] private AppThemeState ThemeState { get; set; } = default!;
        /// <summary>
        /// A factory rather than one context, so each load or save creates its own context and
        /// disposes it. A long-lived component then never reuses a context across overlapping
        /// handlers.
        /// </summary>
        [Inject] private IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;

        /// <summary>
        /// Progress lines from the current CLI action. Each action clears it first, so only the
        /// latest run is shown.
        /// </summary>
        private List<string> cliLog = new();
        // CLI state
        private bool cliInstalled = false;
        /// <summary>
        /// Only meaningful when cliInstalled is true; CheckCli sets it false without querying when
        /// the CLI is missing.
        /// </summary>
        private bool cliCoreInstalled = false;
        /// <summary>
        /// Gates the status alert so it does not show before the first check has finished.
        /// </summary>
        private bool cliCheckDone = false;
        /// <summary>
        /// Disables the install buttons and shows a spinner while a download or core install runs.
        /// </summary>
        private bool cliActionInProgress = false;
        /// <summary>
        /// Null whenever the CLI is not installed; only read inside the installed branch of the
        /// render.
        /// </summary>
        private string? cliVersion = null;

        /// <summary>
        /// Bound to the SSID input; holds the stored value after load and whatever the user last
        /// committed.
        /// </summary>
        private string WifiSsid = string.Empty;
        private string WifiPasswordValue = string.Empty;
        private bool BugReportsEnabled = true;

        /// <summary>
        /// Single banner text shared by every save action; each action clears it on start, so only
        /// the most recent outcome is shown.
        /// </summary>
        private string Message = string.Empty;
        private bool IsSavingWifi = false;

        /// <summary>
        /// Copied from the loaded or toggled row; only assigned within this component.
        /// </summary>
        private int? BugReportSettingsId = null;
        private bool IsSavingBugSetting = false;
        private bool IsSavingTheme = false;
        private bool IsSavingTimeDisplayMode = false;
        /// <summary>
        /// Starts at the default and is replaced during initialisation by the stored or newly
        /// inserted scheme.
        /// </summary>
        private string CurrentThemeScheme = AppThemeSchemes.Default;
        private string CurrentTimeDisplayMode = TimeDisplayModes.ServerLocal;

        private bool IsErrorMessage = false;

        /// <summary>
        /// Builds the markup by hand. Sequence numbers are fixed per source position, and the loops
        /// reuse the same numbers on each pass, which lets the renderer diff each repeated button
        /// against its counterpart from the previous render.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Settings")));
            builder.CloseComponent();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "settings-page");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "settings-card");

            // Static header written as raw markup; nothing from component state goes into it.
            builder.AddMarkupContent(7,
                "<div class=\"settings-header\"><div><div class=\"breadcrumb\"><a href=\"/\">Home</a>\n" +
                "<span class=\"sep\">›</span>\n<span>Settings</span></div>" +
                "<h1>Settings</h1>" +
                "<p class=\"subtitle\">Manage users, your own account security, email settings, bug reporting, app colour scheme, and product information.</p>" +
                "</div></div>");

            // The banner is left out entirely while Message is empty or whitespace.
            if (!string.IsNullOrWhiteSpace(Message))
            {
                builder.OpenElement(8, "div");
                // IsErrorMessage picks the style; handlers set it together with Message, so the
                // style matches the text.
                builder.AddAttribute(9, "class", "settings-message " + (IsErrorMessage ? "error-message" : "success-message"));
                // AddContent writes Message as text, so characters from an exception message are
                // encoded rather than read as markup.
                builder.AddContent(10, Message);
                builder.CloseElement();
            }

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "settings-sections");

            // The first three section cards are plain links to other settings pages and carry no
            // state.
            builder.AddMarkupContent(13,
                "<a class=\"settings-section-card\" href=\"/settings/user-management\"><div class=\"section-icon\">👥</div>\n" +
                "<div class=\"section-content\"><h2>User Management</h2>\n<p>Add, edit, and remove users.</p>\n" +
                "<span class=\"section-link\">Open User Management</span></div></a>\n");

            builder.AddMarkupContent(14,
                "<a class=\"settings-section-card\" href=\"/settings/my-security\"><div class=\"section-icon\">🔐</div>\n" +
                "<div class=\"section-content\"><h2>My Security</h2>\n<p>Manage your own password.</p>\n" +
                "<span class=\"section-link\">Open My Security</span></div></a>\n");

            builder.AddMarkupContent(15,
                "<a class=\"settings-section-card\" href=\"/settings/email-settings\"><div class=\"section-icon\">✉\uFE0F</div>\n" +
                "<div class=\"section-content\"><h2>Email Settings</h2>\n<p>Configure the email server and sender settings.</p>\n" +
                "<span class=\"section-link\">Open Email Settings</span></div></a>\n");

            // Colour scheme
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "settings-section-card bug-toggle-card");
            builder.AddMarkupContent(18, "<div class=\"section-icon\">🎨</div>\n");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "section-content");
            builder.AddMarkupContent(21, "<h2>Colour Scheme</h2>\n");
            builder.OpenElement(22, "p");
            builder.AddContent(23, "Change the main A-HAP colour theme. Current theme: ");
            builder.OpenElement(24, "strong");
            // Shows the label of the current scheme, which load and save have already normalised.
            builder.AddContent(25, AppThemeSchemes.GetLabel(CurrentThemeScheme));
            builder.CloseElement();
            builder.AddContent(26, ".");
            builder.CloseElement();

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "theme-picker-grid");
            // One button per scheme in AppThemeSchemes.All, in that list's order.
            foreach (var scheme in AppThemeSchemes.All)
            {
                builder.OpenElement(29, "button");
                builder.AddAttribute(30, "type", "button");
                // Adds "selected" to the button whose normalised scheme matches the current one.
                builder.AddAttribute(31, "class", "theme-choice-btn " + GetThemeButtonClass(scheme));
                // The lambda captures this iteration's scheme, so each button saves its own
                // choice. A receiver-bound callback re-renders the component when the handler
                // finishes.
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveThemeAsync(scheme)));
                // All theme buttons are disabled together while one save is in flight, so clicks
                // cannot overlap.
                builder.AddAttribute(33, "disabled", IsSavingTheme);
                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "class", "theme-swatch " + AppThemeSchemes.GetCssClass(scheme));
                builder.CloseElement();
                builder.OpenElement(36, "span");
                builder.AddContent(37, AppThemeSchemes.GetLabel(scheme));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Time display
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "settings-section-card bug-toggle-card");
            builder.AddMarkupContent(40, "<div class=\"section-icon\">🕒</div>\n");
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "section-content");
            builder.AddMarkupContent(43, "<h2>Time Display</h2>\n");
            builder.OpenElement(44, "p");
            builder.AddContent(45, "Choose how timestamps are shown across the dashboard and mobile app. Current: ");
            builder.OpenElement(46, "strong");
            builder.AddContent(47, TimeDisplayModes.GetLabel(CurrentTimeDisplayMode));
            builder.CloseElement();
            builder.AddContent(48, ".");
            builder.CloseElement();

            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "theme-picker-grid");
            // Same pattern as the theme picker, with one button per time display mode and no
            // swatch.
            foreach (var mode in TimeDisplayModes.All)
            {
                builder.OpenElement(51, "button");
                builder.AddAttribute(52, "type", "button");
                builder.AddAttribute(53, "class", "theme-choice-btn " + GetTimeDisplayButtonClass(mode));
                // Captures this iteration's mode so each button saves its own value.
                builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveTimeDisplayModeAsync(mode)));
                builder.AddAttribute(55, "disabled", IsSavingTimeDisplayMode);
                builder.OpenElement(56, "span");
                builder.AddContent(57, TimeDisplayModes.GetLabel(mode));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Bug reports
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "settings-section-card bug-toggle-card");
            builder.AddMarkupContent(60, "<div class=\"section-icon\">🐞</div>\n");
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "section-content");
            builder.AddMarkupContent(63, "<h2>Bug Reports</h2>\n");
            builder.AddMarkupContent(64, "<p>\nHelp improve the software by automatically sending crash and error reports to Larkspur Labs.\n</p>\n");
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "bug-toggle-row");
            builder.OpenElement(67, "span");
            builder.AddAttribute(68, "class", "bug-status-text");
            // Status text and button label are both derived from the same flag, so they always
            // agree.
            builder.AddContent(69, BugReportsEnabled ? "Enabled" : "Disabled");
            builder.CloseElement();
            builder.OpenElement(70, "button");
            builder.AddAttribute(71, "type", "button");
            builder.AddAttribute(72, "class", "bug-toggle-btn " + (BugReportsEnabled ? "enabled" : "disabled"));
            // Flips the stored value rather than setting one, so the result depends on what the
            // database holds at click time.
            builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleBugReportsAsync));
            builder.AddAttribute(74, "disabled", IsSavingBugSetting);
            // Shows "Saving..." while in flight; otherwise the label names the action a click
            // would take, for example "Turn Off" when reports are enabled.
            builder.AddContent(75, IsSavingBugSetting ? "Saving..." : BugReportsEnabled ? "Turn Off" : "Turn On");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Board WiFi
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "settings-section-card");
            builder.AddMarkupContent(78, "<div class=\"section-icon\">📶</div>\n");
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "section-content");
            builder.AddMarkupContent(81, "<h2>Board WiFi &amp; Server</h2>\n");
            builder.AddMarkupContent(82, "<p>WiFi network and A-HAP server details used by all ESP32 boards. Embedded into generated firmware during OTA builds.</p>\n");
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "wifi-form");

            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "mb-2");
            builder.AddMarkupContent(87, "<label class=\"form-label small fw-bold\">SSID</label>\n");
            builder.OpenElement(88, "input");
            builder.AddAttribute(89, "type", "text");
            builder.AddAttribute(90, "class", "form-control form-control-sm");
            builder.AddAttribute(91, "placeholder", "Your WiFi network name");
            // Together with the binder and SetUpdatesAttributeName below, this forms a two-way
            // binding. The field changes on the input's change event, when the user commits the
            // value, not on each keystroke.
            builder.AddAttribute(92, "value", BindConverter.FormatValue(WifiSsid));
            builder.AddAttribute(93, "onchange", EventCallback.Factory.CreateBinder(this, value => WifiSsid = value, WifiSsid));
            // Tells the renderer that the browser updates this element's value attribute itself,
            // so it is not treated as stale during diffing.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "mb-2");
            builder.AddMarkupContent(96, "<label class=\"form-label small fw-bold\">Password</label>\n");
            builder.OpenElement(97, "input");
            builder.AddAttribute(98, "type", "password");
            builder.AddAttribute(99, "class", "form-control form-control-sm");
            builder.AddAttribute(100, "placeholder", "WiFi password");
            builder.AddAttribute(101, "value", BindConverter.FormatValue(WifiPasswordValue));
            // The password is bound the same way and is saved exactly as typed; only the SSID is
            // trimmed on save.
            builder.AddAttribute(102, "onchange", EventCallback.Factory.CreateBinder(this, value => WifiPasswordValue = value, WifiPasswordValue));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(103, "button");
            builder.AddAttribute(104, "class", "btn btn-primary btn-sm mt-1");
            // Saves both bound fields; the SSID must be non-blank or the save stops with an error
            // banner.
            builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveWifiSettingsAsync));
            builder.AddAttribute(106, "disabled", IsSavingWifi);
            builder.AddContent(107, IsSavingWifi ? "Saving..." : "Save WiFi Settings");
            builder.CloseElement();
            builder.AddMarkupContent(108, "<div class=\"mt-2\"><small class=\"text-muted\">Server IP and port are detected automatically from this machine's network and the configured web server port.</small></div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Arduino CLI
            builder.OpenElement(109, "div");
            builder.AddAttribute(110, "class", "settings-section-card");
            builder.AddMarkupContent(111, "<div class=\"section-icon\">🔧</div>\n");
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "section-content");
            builder.AddMarkupContent(114, "<h2>Arduino CLI</h2>\n");
            builder.AddMarkupContent(115, "<p>\nRequired for ESP32 firmware compilation and OTA push.\nA-HAP manages its own copy — no system-wide install needed.\n</p>");

            // Before the first check completes, no status alert renders; the button row below
            // still renders from the initial field values.
            if (cliCheckDone)
            {
                if (cliInstalled)
                {
                    builder.OpenElement(116, "div");
                    builder.AddAttribute(117, "class", "alert alert-success py-2 mb-2");
                    // Version text comes straight from the CLI service and is only read when the
                    // CLI is installed.
                    builder.AddContent(118, $"✓ arduino-cli v{cliVersion} installed\n");
                    if (cliCoreInstalled)
                    {
                        builder.AddMarkupContent(119, "<span> · ESP32 core ready</span>");
                    }
                    else
                    {
                        builder.AddMarkupContent(120, "<span> · <strong>ESP32 core not installed</strong></span>");
                    }
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(121, "<div class=\"alert alert-warning py-2 mb-2\">\narduino-cli not found. Install it to enable OTA firmware builds.\n</div>");
                }
            }

            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "class", "d-flex gap-2 flex-wrap mt-2");
            // Offers one next step: download when the CLI is missing, core install when only the
            // core is missing, and neither once both are present. Refresh is always offered.
            if (!cliInstalled)
            {
                builder.OpenElement(124, "button");
                builder.AddAttribute(125, "class", "btn btn-primary btn-sm");
                // Download also installs the ESP32 core when it succeeds, so one click can cover
                // both steps.
                builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadCli));
                builder.AddAttribute(127, "disabled", cliActionInProgress);
                if (cliActionInProgress)
                {
                    builder.AddMarkupContent(128, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
                }
                builder.AddMarkupContent(129, "Download &amp; Install arduino-cli\n");
                builder.CloseElement();
            }
            else if (!cliCoreInstalled)
            {
                builder.OpenElement(130, "button");
                builder.AddAttribute(131, "class", "btn btn-primary btn-sm");
                builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InstallCore));
                builder.AddAttribute(133, "disabled", cliActionInProgress);
                if (cliActionInProgress)
                {
                    builder.AddMarkupContent(134, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
                }
                builder.AddMarkupContent(135, "Install ESP32 Core\n");
                builder.CloseElement();
            }
            builder.OpenElement(136, "button");
            builder.AddAttribute(137, "class", "btn btn-outline-secondary btn-sm");
            // Re-runs the status check without installing anything; useful after changes made
            // outside the page.
            builder.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckCli));
            builder.AddMarkupContent(139, "\nRefresh Status\n");
            builder.CloseElement();
            builder.CloseElement();

            // The log panel appears only once an action has produced at least one line; lines are
            // joined with newlines inside a pre block.
            if (cliLog.Any())
            {
                builder.OpenElement(140, "pre");
                builder.AddAttribute(141, "class", "build-log mt-3 p-2");
                builder.AddContent(142, string.Join("\n", cliLog));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(143,
                "<a class=\"settings-section-card\" href=\"/about\"><div class=\"section-icon\">ℹ\uFE0F</div>\n" +
                "<div class=\"section-content\"><h2>About</h2>\n<p>View product information, license area, and software website details.</p>\n" +
                "<span class=\"section-link\">Open About</span></div></a>");

            // Closes the sections container, the card and the page wrapper, in that order.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Loads run one after another, each with its own context. The CLI check runs last, so
        /// settings appear even if the check is slow.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadThemeSettingAsync();
            await LoadTimeDisplayModeSettingAsync();
            await LoadBugReportSettingAsync();
            await LoadWifiSettingsAsync();
            await CheckCli();
        }

        /// <summary>
        /// Reads install state from the service in three steps, each depending on the one before.
        /// </summary>
        private async Task CheckCli()
        {
            // Clearing this hides the status block during a re-render that happens while the check
            // is still running.
            cliCheckDone = false;
            cliInstalled = ArduinoCli.IsInstalled;
            // The version is only requested when the CLI is present; otherwise it is reset to
            // null.
            cliVersion = cliInstalled ? await ArduinoCli.GetInstalledVersionAsync() : null;
            // The && short-circuits, so the core query never runs when the CLI is missing.
            cliCoreInstalled = cliInstalled && await ArduinoCli.IsCoreInstalledAsync();
            cliCheckDone = true;
        }

        private async Task DownloadCli()
        {
            // The flag and cleared log must be rendered before the long await, hence the explicit
            // StateHasChanged right after.
            cliActionInProgress = true;
            cliLog.Clear();
            StateHasChanged();
            // Progress arrives through AddCliLogLine while the download runs; the returned bool
            // decides whether the core install follows.
            bool success = await ArduinoCli.DownloadAndInstallAsync(AddCliLogLine);
            if (success)
            {
                // Added directly because this runs in the handler's own flow; the re-render is
                // routed through InvokeAsync as the callback's lines are.
                cliLog.Add("Installing ESP32 core...");
                await InvokeAsync(StateHasChanged);
                // Its result is not checked here; the CheckCli call that follows reads the actual
                // core state from the service.
                await ArduinoCli.InstallEsp32CoreAsync(AddCliLogLine);
            }
            // Refreshes status whether or not the download succeeded, so the buttons and alert
            // reflect what is really installed.
            await CheckCli();
            // Cleared after the check; the callback's completion then triggers the final re-render
            // that re-enables the buttons.
            cliActionInProgress = false;
        }

        /// <summary>
        /// The tools' progress callback. It returns void, so it cannot await. InvokeAsync moves each
        /// log line and re-render onto the renderer's context, because the service may raise
        /// messages from another thread.
        /// </summary>
        private void AddCliLogLine(string msg) => InvokeAsync(() =>
        {
            cliLog.Add(msg);
            StateHasChanged();
        });

        /// <summary>
        /// Core-only variant of DownloadCli, offered when the CLI exists but the core does not.
        /// </summary>
        private async Task InstallCore()
        {
            cliActionInProgress = true;
            cliLog.Clear();
            StateHasChanged();
            // Progress lines arrive through the same callback; the outcome is read back by the
            // check that follows.
            await ArduinoCli.InstallEsp32CoreAsync(AddCliLogLine);
            await CheckCli();
            cliActionInProgress = false;
        }

        /// <summary>
        /// Reads the first theme row without tracking, since this path only reads it. A missing row
        /// is inserted with the default scheme, so later loads and saves find a row.
        /// </summary>
        private async Task LoadThemeSettingAsync()
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            var setting = await db.AppThemeSettings
                .AsNoTracking()
                .FirstOrDefaultAsync();

            if (setting is null)
            {
                var newSetting = new AppThemeSettings
                {
                    Scheme = AppThemeSchemes.Default,
                    UpdatedAtUtc = DateTime.UtcNow
                };

                db.AppThemeSettings.Add(newSetting);
                await db.SaveChangesAsync();

                // The inserted default is used as is, without normalising; the stored-row path
                // below normalises what it reads.
                CurrentThemeScheme = newSetting.Scheme;
                ThemeState.SetScheme(newSetting.Scheme);
                return;
            }

            // Normalised before use, so the stored value and the value used for "selected"
            // matching come from the same function.
            CurrentThemeScheme = AppThemeSchemes.Normalize(setting.Scheme);
            ThemeState.SetScheme(CurrentThemeScheme);
        }

        /// <summary>
        /// Upserts the single theme row. The context here tracks the row, so changing its
        /// properties is enough for SaveChangesAsync to write an update.
        /// </summary>
        private async Task SaveThemeAsync(string scheme)
        {
            // Disables every theme button and clears any earlier banner before the first await, so
            // the re-render at that point shows the busy state.
            IsSavingTheme = true;
            Message = string.Empty;
            IsErrorMessage = false;

            try
            {
                // Normalised once and reused for storage, page state, shared state and the banner
                // label, so all four agree.
                var normalizedScheme = AppThemeSchemes.Normalize(scheme);

                await using var db = await DbFactory.CreateDbContextAsync();

                var setting = await db.AppThemeSettings
                    .FirstOrDefaultAsync();

                if (setting is null)
                {
                    setting = new AppThemeSettings
                    {
                        Scheme = normalizedScheme,
                        UpdatedAtUtc = DateTime.UtcNow
                    };

                    db.AppThemeSettings.Add(setting);
                }
                else
                {
                    setting.Scheme = normalizedScheme;
                    setting.UpdatedAtUtc = DateTime.UtcNow;
                }

                await db.SaveChangesAsync();

                // Page and shared state change only after the save succeeds; on failure the
                // previous scheme stays selected.
                CurrentThemeScheme = normalizedScheme;
                ThemeState.SetScheme(normalizedScheme);

                Message = $"Colour scheme changed to {AppThemeSchemes.GetLabel(normalizedScheme)}.";
            }
            catch (Exception ex)
            {
                // Any failure, including a failure to create the context, ends up here and is
                // shown with the exception text.
                IsErrorMessage = true;
                Message = $"Failed to update colour scheme: {ex.Message}";
            }
            finally
            {
                // Runs on every path, so the buttons are re-enabled even after an error.
                IsSavingTheme = false;
            }
        }

        /// <summary>
        /// Same load-or-insert pattern as the theme load, defaulting to the server-local mode.
        /// </summary>
        private async Task LoadTimeDisplayModeSettingAsync()
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            var setting = await db.TimeDisplaySettings
                .AsNoTracking()
                .FirstOrDefaultAsync();

            if (setting is null)
            {
                var newSetting = new TimeDisplaySettings
                {
                    Mode = TimeDisplayModes.ServerLocal,
                    UpdatedAtUtc = DateTime.UtcNow
                };

                db.TimeDisplaySettings.Add(newSetting);
                await db.SaveChangesAsync();

                CurrentTimeDisplayMode = newSetting.Mode;
                TimeMode.SetMode(newSetting.Mode);
                return;
            }

            CurrentTimeDisplayMode = TimeDisplayModes.Normalize(setting.Mode);
            TimeMode.SetMode(CurrentTimeDisplayMode);
        }

        /// <summary>
        /// Mirrors the theme save: normalise, upsert the single row, then update page and shared
        /// state only after a successful write.
        /// </summary>
        private async Task SaveTimeDisplayModeAsync(string mode)
        {
            IsSavingTimeDisplayMode = true;
            Message = string.Empty;
            IsErrorMessage = false;

            try
            {
                var normalizedMode = TimeDisplayModes.Normalize(mode);

                await using var db = await DbFactory.CreateDbContextAsync();

                var setting = await db.TimeDisplaySettings
                    .FirstOrDefaultAsync();

                if (setting is null)
                {
                    setting = new TimeDisplaySettings
                    {
                        Mode = normalizedMode,
                        UpdatedAtUtc = DateTime.UtcNow
                    };

                    db.TimeDisplaySettings.Add(setting);
                }
                else
                {
                    setting.Mode = normalizedMode;
                    setting.UpdatedAtUtc = DateTime.UtcNow;
                }

                await db.SaveChangesAsync();

                CurrentTimeDisplayMode = normalizedMode;
                TimeMode.SetMode(normalizedMode);
                Message = $"Time display changed to {TimeDisplayModes.GetLabel(normalizedMode)}.";
            }
            catch (Exception ex)
            {
                IsErrorMessage = true;
                Message = $"Failed to update time display mode: {ex.Message}";
            }
            finally
            {
                IsSavingTimeDisplayMode = false;
            }
        }

        /// <summary>
        /// Case-insensitive comparison against the normalised candidate, so a mode differing only
        /// in case still matches the current one.
        /// </summary>
        private string GetTimeDisplayButtonClass(string mode)
        {
            return string.Equals(CurrentTimeDisplayMode, TimeDisplayModes.Normalize(mode), StringComparison.OrdinalIgnoreCase)
                ? "selected"
                : string.Empty;
        }

        /// <summary>
        /// Load-or-insert with reporting enabled by default; the stored row's id and flag are
        /// copied into the page fields.
        /// </summary>
        private async Task LoadBugReportSettingAsync()
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            var setting = await db.BugReportSettings
                .AsNoTracking()
                .FirstOrDefaultAsync();

            if (setting is null)
            {
                var newSetting = new BugReportSettings
                {
                    IsEnabled = true,
                    UpdatedAtUtc = DateTime.UtcNow
                };

                db.BugReportSettings.Add(newSetting);
                await db.SaveChangesAsync();

                BugReportSettingsId = newSetting.BugReportSettingsId;
                BugReportsEnabled = newSetting.IsEnabled;
            }
            else
            {
                BugReportSettingsId = setting.BugReportSettingsId;
                BugReportsEnabled = setting.IsEnabled;
            }
        }

        /// <summary>
        /// Toggles the stored flag inside one tracked context.
        /// </summary>
        private async Task ToggleBugReportsAsync()
        {
            IsSavingBugSetting = true;
            Message = string.Empty;
            IsErrorMessage = false;

            try
            {
                await using var db = await DbFactory.CreateDbContextAsync();

                var setting = await db.BugReportSettings
                    .FirstOrDefaultAsync();

                // When no row exists, one is first saved as enabled and then flipped below. For
                // example, a click against an empty table stores enabled, then saves disabled, and
                // reports "now disabled".
                if (setting is null)
                {
                    setting = new BugReportSettings
                    {
                        IsEnabled = true,
                        UpdatedAtUtc = DateTime.UtcNow
                    };

                    db.BugReportSettings.Add(setting);
                    // The insert is saved before the flip, so the row exists and gets its key
                    // before being updated.
                    await db.SaveChangesAsync();
                }

                // Flips the stored value, not the value on screen; if another session changed it,
                // the result follows the database.
                setting.IsEnabled = !setting.IsEnabled;
                setting.UpdatedAtUtc = DateTime.UtcNow;

                await db.SaveChangesAsync();

                // Page fields are taken from the saved row, so the screen shows what was written.
                BugReportSettingsId = setting.BugReportSettingsId;
                BugReportsEnabled = setting.IsEnabled;

                Message = BugReportsEnabled
                    ? "Bug reports are now enabled."
                    : "Bug reports are now disabled.";
            }
            catch (Exception ex)
            {
                IsErrorMessage = true;
                Message = $"Failed to update bug report setting: {ex.Message}";
            }
            finally
            {
                IsSavingBugSetting = false;
            }
        }

        /// <summary>
        /// Same case-insensitive normalised match as the time-mode helper; the result feeds the
        /// button's class list.
        /// </summary>
        private string GetThemeButtonClass(string scheme)
        {
            return string.Equals(CurrentThemeScheme, AppThemeSchemes.Normalize(scheme), StringComparison.OrdinalIgnoreCase)
                ? "selected"
                : string.Empty;
        }
        /// <summary>
        /// Loads the board WiFi row if one exists. Unlike the other loads, it inserts nothing, so a
        /// first visit leaves the fields empty.
        /// </summary>
        private async Task LoadWifiSettingsAsync()
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            var existing = await db.BoardWifiSettings.AsNoTracking().FirstOrDefaultAsync();
            if (existing is not null)
            {
                WifiSsid = existing.Ssid;
                WifiPasswordValue = existing.Password;
            }
        }

        /// <summary>
        /// Validates the SSID, then upserts the single WiFi row.
        /// </summary>
        private async Task SaveWifiSettingsAsync()
        {
            IsSavingWifi = true;
            Message = string.Empty;
            IsErrorMessage = false;

            try
            {
                // Whitespace-only input counts as blank. The early return still passes through
                // finally, which clears the saving flag.
                if (string.IsNullOrWhiteSpace(WifiSsid))
                {
                    IsErrorMessage = true;
                    Message = "WiFi SSID is required.";
                    return;
                }

                await using var db = await DbFactory.CreateDbContextAsync();

                var existing = await db.BoardWifiSettings.FirstOrDefaultAsync();
                if (existing is null)
                {
                    // A new row gets only the three fields set below; any other column keeps its
                    // default.
                    existing = new BoardWifiSettings();
                    db.BoardWifiSettings.Add(existing);
                }

                // Trimmed, so "  home " is stored as "home"; the page field keeps the untrimmed
                // text until the next load.
                existing.Ssid = WifiSsid.Trim();
                existing.Password = WifiPasswordValue;
                // Set on both insert and update, so the row always records its last save time.
                existing.UpdatedAtUtc = DateTime.UtcNow;

                await db.SaveChangesAsync();

                Message = "WiFi settings saved. Next firmware build will use these credentials.";
            }
            catch (Exception ex)
            {
                IsErrorMessage = true;
                Message = $"Failed to save WiFi settings: {ex.Message}";
            }
            finally
            {
                IsSavingWifi = false;
            }
        }

        /// <summary>
        /// Attribute applied to the page itself; it sets interactive server rendering, which is
        /// what makes the click and change handlers above run.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
