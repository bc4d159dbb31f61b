/*
 * Builds the application's whole PostgreSQL schema in one migration and tears it down again. Up
 * creates every table with its columns, primary key and foreign keys, then adds all secondary
 * indexes once the tables exist. Tables are created in dependency order: a table that references
 * another is only created after that one. Down drops the same tables in the reverse direction,
 * dependents first, so no drop is refused by a foreign key still pointing at the table. The delete
 * behaviour declared on each foreign key decides which rows vanish together when a parent row is
 * deleted.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace EvdeLia.Data.Migrations.App
{
    public partial class InitialPostgresSchema : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // IdentityByDefaultColumn makes the key a PostgreSQL identity column generated by
            // default. An insert that leaves the key out gets the next sequence value, but an
            // insert that supplies a key is accepted as given. Every single-column integer key in
            // this migration uses the same strategy. Nothing in the schema limits this table to
            // one row. Scheme and UpdatedAtUtc are both NOT NULL, so every insert must carry them.
            migrationBuilder.CreateTable(
                name: "AppThemeSettings",
                columns: table => new
                {
                    AppThemeSettingsId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Scheme = table.Column<string>(type: "text", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Constraint and index names in this migration follow the PK_table,
                    // FK_dependent_principal_column and IX_table_columns pattern. A later
                    // migration that drops, renames or alters one of them must use the exact name
                    // written here.
                    table.PrimaryKey("PK_AppThemeSettings", x => x.AppThemeSettingsId);
                });

            // Holds user accounts. Email and Username each get a unique index further down, so a
            // second account with the same email or the same username is rejected by the database.
            // FailedLoginAttempts is a NOT NULL counter and must be supplied on insert.
            // LockoutEndUtc is the only nullable column, so a user row can exist with no lockout
            // time stored.
            migrationBuilder.CreateTable(
                name: "AppUsers",
                columns: table => new
                {
                    UserId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Username = table.Column<string>(type: "text", nullable: false),
                    Email = table.Column<string>(type: "text", nullable: false),
                    PasswordHash = table.Column<string>(type: "text", nullable: false),
                    Role = table.Column<string>(type: "text", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    FailedLoginAttempts = table.Column<int>(type: "integer", nullable: false),
                    LockoutEndUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // AppUsers is the principal for PasswordResetTokens. Deleting a user cascades
                    // to that user's tokens.
                    table.PrimaryKey("PK_AppUsers", x => x.UserId);
                });

            // Describes board models. The GPIO range bounds and the default SDA/SCL pins are plain
            // integers with no check constraint, so any ordering such as GpioMin not above GpioMax
            // is kept only by the code that writes them. ReservedGpiosCsv is free text that the
            // database does not parse. BoardDevices references this table through a nullable key
            // with RESTRICT.
            migrationBuilder.CreateTable(
                name: "BoardVariants",
                columns: table => new
                {
                    BoardVariantId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: false),
                    Fqbn = table.Column<string>(type: "text", nullable: false),
                    GpioMin = table.Column<int>(type: "integer", nullable: false),
                    GpioMax = table.Column<int>(type: "integer", nullable: false),
                    ReservedGpiosCsv = table.Column<string>(type: "text", nullable: false),
                    DefaultSdaPin = table.Column<int>(type: "integer", nullable: false),
                    DefaultSclPin = table.Column<int>(type: "integer", nullable: false),
                    HasWifi = table.Column<bool>(type: "boolean", nullable: false),
                    HasBluetooth = table.Column<bool>(type: "boolean", nullable: false),
                    HasCamera = table.Column<bool>(type: "boolean", nullable: false),
                    HasPsram = table.Column<bool>(type: "boolean", nullable: false),
                    WifiIncompatible = table.Column<bool>(type: "boolean", nullable: false),
                    CompatibilityNote = table.Column<string>(type: "text", nullable: false),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // Because BoardDevices points here with RESTRICT, a variant row cannot be
                    // deleted while any board still references it. Boards whose BoardVariantId is
                    // null do not block the delete.
                    table.PrimaryKey("PK_BoardVariants", x => x.BoardVariantId);
                });

            // Stores an SSID and password pair, both NOT NULL, plus an update time. As with the
            // other settings tables, the schema does not stop more than one row from existing.
            migrationBuilder.CreateTable(
                name: "BoardWifiSettings",
                columns: table => new
                {
                    BoardWifiSettingsId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Ssid = table.Column<string>(type: "text", nullable: false),
                    Password = table.Column<string>(type: "text", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BoardWifiSettings", x => x.BoardWifiSettingsId);
                });

            // Holds a single flag and an update time per row. No other table references it, so its
            // rows can be deleted without affecting anything else.
            migrationBuilder.CreateTable(
                name: "BugReportSettings",
                columns: table => new
                {
                    BugReportSettingsId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BugReportSettings", x => x.BugReportSettingsId);
                });

            // Only IsEnabled, SmtpPort, EncryptionMode, AuthMode and UpdatedAtUtc are NOT NULL.
            // Host, sender, credentials and notification address may all be null, so a row can
            // exist before any SMTP details are filled in, but it still needs a port number.
            migrationBuilder.CreateTable(
                name: "EmailSettings",
                columns: table => new
                {
                    EmailSettingsId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    SmtpHost = table.Column<string>(type: "text", nullable: true),
                    SmtpPort = table.Column<int>(type: "integer", nullable: false),
                    EncryptionMode = table.Column<string>(type: "text", nullable: false),
                    AuthMode = table.Column<string>(type: "text", nullable: false),
                    SenderName = table.Column<string>(type: "text", nullable: true),
                    SenderEmail = table.Column<string>(type: "text", nullable: true),
                    Username = table.Column<string>(type: "text", nullable: true),
                    Secret = table.Column<string>(type: "text", nullable: true),
                    NotificationEmail = table.Column<string>(type: "text", nullable: true),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EmailSettings", x => x.EmailSettingsId);
                });

            // Describes installable packages. Each descriptive column is NOT NULL text, so an
            // empty string rather than null is the way to leave one blank. BoardPackageInstalls
            // references this table with CASCADE, so deleting a package also removes its install
            // records.
            migrationBuilder.CreateTable(
                name: "EspPackages",
                columns: table => new
                {
                    EspPackageId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: false),
                    ArduinoLibraryName = table.Column<string>(type: "text", nullable: false),
                    Version = table.Column<string>(type: "text", nullable: false),
                    DownloadUrl = table.Column<string>(type: "text", nullable: false),
                    PackageType = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EspPackages", x => x.EspPackageId);
                });

            // This is the only table here without a generated key. Its identity is the combination
            // of schedule, trigger time and trigger type. ScheduleId is a plain integer with no
            // foreign key in this migration, so rows are not removed when an OutputSchedules row
            // is deleted.
            migrationBuilder.CreateTable(
                name: "FiredTriggers",
                columns: table => new
                {
                    ScheduleId = table.Column<int>(type: "integer", nullable: false),
                    TriggerTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    TriggerType = table.Column<string>(type: "text", nullable: false),
                    FiredAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // With this composite key the same combination can be stored only once. For
                    // example, a second insert of ScheduleId 5, TriggerTime 08:00 UTC and
                    // TriggerType Start fails with a unique violation. The same schedule and time
                    // with a different TriggerType, or the same type at 08:01, is accepted.
                    table.PrimaryKey("PK_FiredTriggers", x => new { x.ScheduleId, x.TriggerTime, x.TriggerType });
                });

            // LicenseKey is varchar(256), and ActivationEmail and MachineFingerprintHash are
            // varchar(320). PostgreSQL rejects a longer value with an error instead of cutting it
            // short. For example, a 257-character key fails on insert. The other text columns are
            // unbounded. InstallationId gets a unique index below, so each installation id appears
            // in at most one row.
            migrationBuilder.CreateTable(
                name: "LicenseStates",
                columns: table => new
                {
                    LicenseStateId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    InstallationId = table.Column<string>(type: "text", nullable: false),
                    IsActivated = table.Column<bool>(type: "boolean", nullable: false),
                    ActivatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LicenseKey = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    LicenseKeyHash = table.Column<string>(type: "text", nullable: false),
                    ActivationEmail = table.Column<string>(type: "character varying(320)", maxLength: 320, nullable: false),
                    MachineFingerprintHash = table.Column<string>(type: "character varying(320)", maxLength: 320, nullable: false),
                    TrialStartedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    TrialExpiresAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LastValidationAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastValidationStatus = table.Column<string>(type: "text", nullable: false),
                    LastValidationMessage = table.Column<string>(type: "text", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LicenseStates", x => x.LicenseStateId);
                });

            // This table holds nothing but its identity key.
            // OutputSensorTriggerRules.LegacyOutputSensorTriggerId is a nullable integer that is
            // indexed but is not declared as a foreign key to this table.
            migrationBuilder.CreateTable(
                name: "OutputSensorTriggers",
                columns: table => new
                {
                    OutputSensorTriggerId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OutputSensorTriggers", x => x.OutputSensorTriggerId);
                });

            // Roles is the principal for BoardDevices, RoleOutputs and VideoFeeds, all with
            // CASCADE. Deleting a role removes its board, outputs and feeds. It then continues
            // through everything that cascades from those, such as the board's sensors and the
            // outputs' schedules. That chain can still be refused where a RESTRICT key points at
            // one of the rows being removed.
            migrationBuilder.CreateTable(
                name: "Roles",
                columns: table => new
                {
                    RoleId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<string>(type: "text", nullable: false),
                    EmailNotificationsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    LastEmailAlertStatus = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Roles", x => x.RoleId);
                });

            // The optional Restrict columns allow a rule to exist with no day, month or time
            // window set. The schema stores RestrictTimeStart and RestrictTimeEnd as text and the
            // day and month bounds as nullable integers with no range check. CooldownSeconds and
            // WarmUpSeconds are required integers. The condition and event tables below both
            // cascade from this one.
            migrationBuilder.CreateTable(
                name: "SensorAlertRules",
                columns: table => new
                {
                    SensorAlertRuleId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: false),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    MatchMode = table.Column<string>(type: "text", nullable: false),
                    AlertType = table.Column<string>(type: "text", nullable: false),
                    EmailTo = table.Column<string>(type: "text", nullable: false),
                    EmailSubject = table.Column<string>(type: "text", nullable: false),
                    Message = table.Column<string>(type: "text", nullable: false),
                    CooldownSeconds = table.Column<int>(type: "integer", nullable: false),
                    WarmUpSeconds = table.Column<int>(type: "integer", nullable: false),
                    RestrictDaysOfWeek = table.Column<string>(type: "text", nullable: true),
                    RestrictDayOfMonthStart = table.Column<int>(type: "integer", nullable: true),
                    RestrictDayOfMonthEnd = table.Column<int>(type: "integer", nullable: true),
                    RestrictMonthStart = table.Column<int>(type: "integer", nullable: true),
                    RestrictMonthEnd = table.Column<int>(type: "integer", nullable: true),
                    RestrictTimeStart = table.Column<string>(type: "text", nullable: true),
                    RestrictTimeEnd = table.Column<string>(type: "text", nullable: true),
                    IsCurrentlyActive = table.Column<bool>(type: "boolean", nullable: false),
                    LastConditionChangedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LastTriggeredAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LastSendResult = table.Column<string>(type: "text", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SensorAlertRules", x => x.SensorAlertRuleId);
                });

            // Keeps the raw JSON of each reading packet. BoardId and SensorId are plain integers
            // with no foreign key here. The database does not check them against BoardDevices or
            // Sensors, and deleting a board or sensor leaves its packets in place.
            // SensorReadingValues cascades from this table, so deleting a packet removes its
            // values.
            migrationBuilder.CreateTable(
                name: "SensorReadingPackets",
                columns: table => new
                {
                    SensorReadingPacketId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    BoardId = table.Column<int>(type: "integer", nullable: false),
                    SensorId = table.Column<int>(type: "integer", nullable: false),
                    CapturedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ReceivedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    RawPayloadJson = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SensorReadingPackets", x => x.SensorReadingPacketId);
                });

            // Catalogue of sensor kinds. RequiredLibrariesJson and GpioPinSchemaJson are NOT NULL
            // text, which the database stores without validating as JSON. Sensors and
            // SensorTypeChannels both reference this table with CASCADE. Deleting a type therefore
            // removes its channel definitions and every sensor of that type, together with that
            // sensor's own dependents.
            migrationBuilder.CreateTable(
                name: "SensorTypes",
                columns: table => new
                {
                    SensorTypeId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Category = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: false),
                    DefaultPollSeconds = table.Column<int>(type: "integer", nullable: false),
                    RequiredLibrariesJson = table.Column<string>(type: "text", nullable: false),
                    GpioPinSchemaJson = table.Column<string>(type: "text", nullable: false),
                    IsBuiltIn = table.Column<bool>(type: "boolean", nullable: false),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SensorTypes", x => x.SensorTypeId);
                });

            // Stores a display mode and an update time. Nothing references this table.
            migrationBuilder.CreateTable(
                name: "TimeDisplaySettings",
                columns: table => new
                {
                    TimeDisplaySettingsId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Mode = table.Column<string>(type: "text", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TimeDisplaySettings", x => x.TimeDisplaySettingsId);
                });

            // Stores generated forecasts. PredictedPressureTrendHpa and ConfidenceScore are
            // nullable double precision, so a forecast can be saved without either number. The
            // horizon is a required integer count of hours.
            migrationBuilder.CreateTable(
                name: "WeatherForecasts",
                columns: table => new
                {
                    WeatherForecastId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    GeneratedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ForecastHorizonHours = table.Column<int>(type: "integer", nullable: false),
                    OutlookText = table.Column<string>(type: "text", nullable: false),
                    PredictedPressureTrendHpa = table.Column<double>(type: "double precision", nullable: true),
                    ConfidenceScore = table.Column<double>(type: "double precision", nullable: true),
                    ModelSource = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WeatherForecasts", x => x.WeatherForecastId);
                });

            // KnownAltitudeMetres is nullable, so a row can exist with no altitude stored.
            migrationBuilder.CreateTable(
                name: "WeatherStationSettings",
                columns: table => new
                {
                    WeatherStationSettingsId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    KnownAltitudeMetres = table.Column<double>(type: "double precision", nullable: true),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WeatherStationSettings", x => x.WeatherStationSettingsId);
                });

            // Created after AppUsers, because its foreign key can only be declared once the
            // referenced table exists. The unique index on TokenHash below rejects two rows with
            // the same hash. The index on ExpiresAtUtc supports filtering tokens by expiry time.
            migrationBuilder.CreateTable(
                name: "PasswordResetTokens",
                columns: table => new
                {
                    PasswordResetTokenId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    UserId = table.Column<int>(type: "integer", nullable: false),
                    TokenHash = table.Column<string>(type: "text", nullable: false),
                    ExpiresAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PasswordResetTokens", x => x.PasswordResetTokenId);
                    // CASCADE means deleting an AppUsers row deletes all of that user's reset
                    // tokens in the same statement. UserId is NOT NULL, so every token must belong
                    // to an existing user.
                    table.ForeignKey(
                        name: "FK_PasswordResetTokens_AppUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AppUsers",
                        principalColumn: "UserId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after Roles and BoardVariants, which it references. RoleId is required and
            // gets a unique index below, so each role has at most one board. BoardVariantId is
            // nullable. LastSuccessfulBuildId is a plain required integer with no foreign key to
            // EspFirmwareBuilds. Five later tables cascade from this one: LCD configs, package
            // installs, sensor configs, firmware builds and sensors.
            migrationBuilder.CreateTable(
                name: "BoardDevices",
                columns: table => new
                {
                    BoardId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    RoleId = table.Column<int>(type: "integer", nullable: false),
                    DeviceName = table.Column<string>(type: "text", nullable: false),
                    IpAddress = table.Column<string>(type: "text", nullable: true),
                    IsOnline = table.Column<bool>(type: "boolean", nullable: false),
                    LastSeen = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    FirmwareVersion = table.Column<string>(type: "text", nullable: true),
                    BoardVariantId = table.Column<int>(type: "integer", nullable: true),
                    OutputPollMs = table.Column<int>(type: "integer", nullable: false),
                    WifiStaticIpEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    WifiStaticIp = table.Column<string>(type: "text", nullable: true),
                    WifiGateway = table.Column<string>(type: "text", nullable: true),
                    WifiSubnet = table.Column<string>(type: "text", nullable: true),
                    LcdEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    PendingFirmwareBuild = table.Column<bool>(type: "boolean", nullable: false),
                    LastSuccessfulBuildId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BoardDevices", x => x.BoardId);
                    // RESTRICT on a nullable column: a board may have no variant, but while it has
                    // one, that BoardVariants row cannot be deleted. It has to be cleared or
                    // changed on the board first.
                    table.ForeignKey(
                        name: "FK_BoardDevices_BoardVariants_BoardVariantId",
                        column: x => x.BoardVariantId,
                        principalTable: "BoardVariants",
                        principalColumn: "BoardVariantId",
                        onDelete: ReferentialAction.Restrict);
                    // CASCADE here combined with the unique RoleId index gives a one-to-one link.
                    // Deleting a role deletes its single board, and through that board all rows
                    // that cascade from BoardDevices.
                    table.ForeignKey(
                        name: "FK_BoardDevices_Roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "Roles",
                        principalColumn: "RoleId",
                        onDelete: ReferentialAction.Cascade);
                });

            // GpioPin and LocalOutputNo are required integers with no range check. LocalOutputNo
            // is made unique per role by the composite index below, so output numbers are local to
            // a role. OutputSchedules and OutputSensorTriggerRules both cascade from this table.
            migrationBuilder.CreateTable(
                name: "RoleOutputs",
                columns: table => new
                {
                    OutputId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    RoleId = table.Column<int>(type: "integer", nullable: false),
                    LocalOutputNo = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Type = table.Column<string>(type: "text", nullable: false),
                    GpioPin = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<bool>(type: "boolean", nullable: false),
                    IsActiveLow = table.Column<bool>(type: "boolean", nullable: false),
                    LastStatusWrittenAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RoleOutputs", x => x.OutputId);
                    // Deleting a role removes all its outputs. That delete goes on to remove their
                    // schedules and trigger rules, and from those rules the trigger conditions.
                    table.ForeignKey(
                        name: "FK_RoleOutputs_Roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "Roles",
                        principalColumn: "RoleId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Only FlashLedCaptureUntilUtc is nullable. Every other setting, including ports,
            // paths, URLs and intervals, must be supplied on insert, with empty strings standing
            // in for unused text. Interval and retention values are plain integers with no range
            // check.
            migrationBuilder.CreateTable(
                name: "VideoFeeds",
                columns: table => new
                {
                    VideoFeedId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    RoleId = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: false),
                    FeedType = table.Column<string>(type: "text", nullable: false),
                    AutoBuildUrls = table.Column<bool>(type: "boolean", nullable: false),
                    StreamPort = table.Column<int>(type: "integer", nullable: false),
                    StreamPath = table.Column<string>(type: "text", nullable: false),
                    SnapshotPort = table.Column<int>(type: "integer", nullable: false),
                    SnapshotPath = table.Column<string>(type: "text", nullable: false),
                    StreamUrl = table.Column<string>(type: "text", nullable: false),
                    SnapshotUrl = table.Column<string>(type: "text", nullable: false),
                    UseProxy = table.Column<bool>(type: "boolean", nullable: false),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    RecordingEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    RecordingIntervalSeconds = table.Column<int>(type: "integer", nullable: false),
                    TimelapseEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    TimelapseIntervalSeconds = table.Column<int>(type: "integer", nullable: false),
                    MediaRetentionDays = table.Column<int>(type: "integer", nullable: false),
                    FlashLedEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    FlashLedGpioPin = table.Column<int>(type: "integer", nullable: false),
                    FlashLedManualState = table.Column<bool>(type: "boolean", nullable: false),
                    FlashLedActiveDuringCapture = table.Column<bool>(type: "boolean", nullable: false),
                    FlashWarmupMilliseconds = table.Column<int>(type: "integer", nullable: false),
                    FlashLedCaptureUntilUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_VideoFeeds", x => x.VideoFeedId);
                    // Deleting a role removes its video feeds. RoleId is also covered by two
                    // indexes below: one on RoleId alone and one on RoleId with SortOrder.
                    table.ForeignKey(
                        name: "FK_VideoFeeds_Roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "Roles",
                        principalColumn: "RoleId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after SensorAlertRules so its foreign key can be declared. Rows record each
            // firing with its message and email result. The index on TriggeredAtUtc below supports
            // time-range queries over the history.
            migrationBuilder.CreateTable(
                name: "SensorAlertEvents",
                columns: table => new
                {
                    SensorAlertEventId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SensorAlertRuleId = table.Column<int>(type: "integer", nullable: false),
                    TriggeredAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Message = table.Column<string>(type: "text", nullable: false),
                    WasEmailSent = table.Column<bool>(type: "boolean", nullable: false),
                    EmailResult = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SensorAlertEvents", x => x.SensorAlertEventId);
                    // Deleting an alert rule deletes its whole event history along with it.
                    table.ForeignKey(
                        name: "FK_SensorAlertEvents_SensorAlertRules_SensorAlertRuleId",
                        column: x => x.SensorAlertRuleId,
                        principalTable: "SensorAlertRules",
                        principalColumn: "SensorAlertRuleId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Defines the channels a sensor type offers. DecimalPlaces is the only nullable
            // column. Unit is NOT NULL here, while the per-sensor copy in SensorChannels allows
            // null.
            migrationBuilder.CreateTable(
                name: "SensorTypeChannels",
                columns: table => new
                {
                    SensorTypeChannelId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SensorTypeId = table.Column<int>(type: "integer", nullable: false),
                    ChannelKey = table.Column<string>(type: "text", nullable: false),
                    DisplayName = table.Column<string>(type: "text", nullable: false),
                    DataType = table.Column<string>(type: "text", nullable: false),
                    Unit = table.Column<string>(type: "text", nullable: false),
                    DecimalPlaces = table.Column<int>(type: "integer", nullable: true),
                    IsTriggerable = table.Column<bool>(type: "boolean", nullable: false),
                    IsDefaultEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SensorTypeChannels", x => x.SensorTypeChannelId);
                    table.ForeignKey(
                        name: "FK_SensorTypeChannels_SensorTypes_SensorTypeId",
                        column: x => x.SensorTypeId,
                        principalTable: "SensorTypes",
                        principalColumn: "SensorTypeId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after BoardDevices. The unique BoardId index below allows at most one LCD
            // config per board. Pin columns for both SPI and I2C are nullable, so a row may fill
            // only the set its ConnectionType uses, while I2cAddress is always required.
            // BoardLcdContentSlots cascades from this table.
            migrationBuilder.CreateTable(
                name: "BoardLcdConfigs",
                columns: table => new
                {
                    BoardLcdConfigId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    BoardId = table.Column<int>(type: "integer", nullable: false),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    Driver = table.Column<string>(type: "text", nullable: false),
                    ConnectionType = table.Column<string>(type: "text", nullable: false),
                    SpiCsPin = table.Column<int>(type: "integer", nullable: true),
                    SpiDcPin = table.Column<int>(type: "integer", nullable: true),
                    SpiRstPin = table.Column<int>(type: "integer", nullable: true),
                    SpiSclPin = table.Column<int>(type: "integer", nullable: true),
                    SpiMosiPin = table.Column<int>(type: "integer", nullable: true),
                    I2cSdaPin = table.Column<int>(type: "integer", nullable: true),
                    I2cSclPin = table.Column<int>(type: "integer", nullable: true),
                    I2cAddress = table.Column<int>(type: "integer", nullable: false),
                    ScreenWidth = table.Column<int>(type: "integer", nullable: false),
                    ScreenHeight = table.Column<int>(type: "integer", nullable: false),
                    Rotation = table.Column<int>(type: "integer", nullable: false),
                    Theme = table.Column<string>(type: "text", nullable: false),
                    RefreshRateMs = table.Column<int>(type: "integer", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BoardLcdConfigs", x => x.BoardLcdConfigId);
                    // Deleting a board deletes its LCD config, and through it that config's
                    // content slots.
                    table.ForeignKey(
                        name: "FK_BoardLcdConfigs_BoardDevices_BoardId",
                        column: x => x.BoardId,
                        principalTable: "BoardDevices",
                        principalColumn: "BoardId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Links a package to a board with a status and two timestamps. AcknowledgedAtUtc is
            // NOT NULL here, unlike in BoardSensorConfigs, so every insert must provide a value
            // even before any acknowledgement.
            migrationBuilder.CreateTable(
                name: "BoardPackageInstalls",
                columns: table => new
                {
                    BoardPackageInstallId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    EspPackageId = table.Column<int>(type: "integer", nullable: false),
                    BoardId = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    PushedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    AcknowledgedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BoardPackageInstalls", x => x.BoardPackageInstallId);
                    // Deleting the board removes its install rows.
                    table.ForeignKey(
                        name: "FK_BoardPackageInstalls_BoardDevices_BoardId",
                        column: x => x.BoardId,
                        principalTable: "BoardDevices",
                        principalColumn: "BoardId",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting the package also removes its install rows, so a row disappears when
                    // either side is deleted.
                    table.ForeignKey(
                        name: "FK_BoardPackageInstalls_EspPackages_EspPackageId",
                        column: x => x.EspPackageId,
                        principalTable: "EspPackages",
                        principalColumn: "EspPackageId",
                        onDelete: ReferentialAction.Cascade);
                });

            // The unique BoardId index below keeps at most one pushed sensor config per board, so
            // a newer push has to update the row instead of adding another. AcknowledgedAtUtc is
            // nullable, so a pushed config can exist before any acknowledgement is stored.
            migrationBuilder.CreateTable(
                name: "BoardSensorConfigs",
                columns: table => new
                {
                    BoardSensorConfigId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    BoardId = table.Column<int>(type: "integer", nullable: false),
                    ConfigJson = table.Column<string>(type: "text", nullable: false),
                    ConfigVersion = table.Column<int>(type: "integer", nullable: false),
                    PushedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    AcknowledgedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    AcknowledgedFirmwareVersion = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BoardSensorConfigs", x => x.BoardSensorConfigId);
                    table.ForeignKey(
                        name: "FK_BoardSensorConfigs_BoardDevices_BoardId",
                        column: x => x.BoardId,
                        principalTable: "BoardDevices",
                        principalColumn: "BoardId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Records firmware builds per board. StartedAtUtc and CompletedAtUtc are nullable, so
            // a queued build row can exist before it starts. CompiledBinBytes is bigint and holds
            // sizes above 2,147,483,647 bytes, which an integer column could not. BoardId and
            // Status are both indexed below.
            migrationBuilder.CreateTable(
                name: "EspFirmwareBuilds",
                columns: table => new
                {
                    EspFirmwareBuildId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    BoardId = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    Trigger = table.Column<string>(type: "text", nullable: false),
                    TriggerDescription = table.Column<string>(type: "text", nullable: false),
                    BuildLog = table.Column<string>(type: "text", nullable: false),
                    QueuedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    StartedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CompletedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    TotalSeconds = table.Column<double>(type: "double precision", nullable: false),
                    CompiledBinBytes = table.Column<long>(type: "bigint", nullable: false),
                    PushedToIpAddress = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EspFirmwareBuilds", x => x.EspFirmwareBuildId);
                    // Deleting a board deletes its whole build history.
                    table.ForeignKey(
                        name: "FK_EspFirmwareBuilds_BoardDevices_BoardId",
                        column: x => x.BoardId,
                        principalTable: "BoardDevices",
                        principalColumn: "BoardId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after BoardDevices and SensorTypes, which it references. LocalSensorNo is
            // made unique per board by the composite index below. PinConfigJson is required text
            // the database does not validate. SensorChannels, SensorDerivedConfigs and
            // DashboardWidgetConfigs all cascade from this table.
            migrationBuilder.CreateTable(
                name: "Sensors",
                columns: table => new
                {
                    SensorId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    BoardId = table.Column<int>(type: "integer", nullable: false),
                    SensorTypeId = table.Column<int>(type: "integer", nullable: false),
                    LocalSensorNo = table.Column<int>(type: "integer", nullable: false),
                    AliasName = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    PinConfigJson = table.Column<string>(type: "text", nullable: false),
                    PollIntervalSeconds = table.Column<int>(type: "integer", nullable: false),
                    RetentionDays = table.Column<int>(type: "integer", nullable: false),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    LastReadingAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Sensors", x => x.SensorId);
                    // Deleting a board deletes its sensors, and through them their channels,
                    // derived configs, widgets and readings.
                    table.ForeignKey(
                        name: "FK_Sensors_BoardDevices_BoardId",
                        column: x => x.BoardId,
                        principalTable: "BoardDevices",
                        principalColumn: "BoardId",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a sensor type also deletes every sensor of that type.
                    table.ForeignKey(
                        name: "FK_Sensors_SensorTypes_SensorTypeId",
                        column: x => x.SensorTypeId,
                        principalTable: "SensorTypes",
                        principalColumn: "SensorTypeId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after RoleOutputs. Only the key, OutputId, Name, IsEnabled, ScheduleMode and
            // RecurrenceType are required. All timing fields are nullable, so a row stores only
            // the fields its mode uses. StartTime, EndTime and AnchorStartTime are text, while
            // OneTimeDate and ScheduleEndsAt are timestamptz.
            migrationBuilder.CreateTable(
                name: "OutputSchedules",
                columns: table => new
                {
                    ScheduleId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    OutputId = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    ScheduleMode = table.Column<string>(type: "text", nullable: false),
                    RecurrenceType = table.Column<string>(type: "text", nullable: false),
                    StartTime = table.Column<string>(type: "text", nullable: true),
                    EndTime = table.Column<string>(type: "text", nullable: true),
                    AnchorStartTime = table.Column<string>(type: "text", nullable: true),
                    IntervalMinutes = table.Column<int>(type: "integer", nullable: true),
                    RunDurationMinutes = table.Column<int>(type: "integer", nullable: true),
                    OneTimeDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DaysOfWeek = table.Column<string>(type: "text", nullable: true),
                    DayOfMonth = table.Column<int>(type: "integer", nullable: true),
                    MonthOfYear = table.Column<int>(type: "integer", nullable: true),
                    ScheduleEndsAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OutputSchedules", x => x.ScheduleId);
                    // Deleting an output deletes its schedules.
                    table.ForeignKey(
                        name: "FK_OutputSchedules_RoleOutputs_OutputId",
                        column: x => x.OutputId,
                        principalTable: "RoleOutputs",
                        principalColumn: "OutputId",
                        onDelete: ReferentialAction.Cascade);
                });

            // LegacyOutputSensorTriggerId is a nullable integer that is indexed but has no foreign
            // key in this migration. OutputSensorTriggerConditions cascades from this table, so
            // deleting a rule removes its conditions.
            migrationBuilder.CreateTable(
                name: "OutputSensorTriggerRules",
                columns: table => new
                {
                    OutputSensorTriggerRuleId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    OutputId = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    MatchMode = table.Column<string>(type: "text", nullable: false),
                    Action = table.Column<string>(type: "text", nullable: false),
                    TriggerMode = table.Column<string>(type: "text", nullable: false),
                    CooldownSeconds = table.Column<int>(type: "integer", nullable: false),
                    IsCurrentlyActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LegacyOutputSensorTriggerId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OutputSensorTriggerRules", x => x.OutputSensorTriggerRuleId);
                    // Deleting an output deletes its trigger rules, and through them their
                    // conditions.
                    table.ForeignKey(
                        name: "FK_OutputSensorTriggerRules_RoleOutputs_OutputId",
                        column: x => x.OutputId,
                        principalTable: "RoleOutputs",
                        principalColumn: "OutputId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Per-sensor channels. SensorTypeChannelId is a required integer, but no foreign key
            // to SensorTypeChannels is declared here. DerivedFromChannelKey is NOT NULL, so
            // channels that are not derived still need a value such as an empty string. Seven
            // tables reference this one: three with CASCADE and three condition/slot tables with
            // RESTRICT.
            migrationBuilder.CreateTable(
                name: "SensorChannels",
                columns: table => new
                {
                    SensorChannelId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SensorId = table.Column<int>(type: "integer", nullable: false),
                    SensorTypeChannelId = table.Column<int>(type: "integer", nullable: false),
                    ChannelKey = table.Column<string>(type: "text", nullable: false),
                    DisplayName = table.Column<string>(type: "text", nullable: false),
                    DataType = table.Column<string>(type: "text", nullable: false),
                    Unit = table.Column<string>(type: "text", nullable: true),
                    DecimalPlaces = table.Column<int>(type: "integer", nullable: true),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    IsTriggerable = table.Column<bool>(type: "boolean", nullable: false),
                    IsServerDerived = table.Column<bool>(type: "boolean", nullable: false),
                    DerivedFromChannelKey = table.Column<string>(type: "text", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SensorChannels", x => x.SensorChannelId);
                    // Deleting a sensor deletes its channels. It then cascades to those channels'
                    // readings, widgets and schedule conditions. It is refused while a RESTRICT
                    // reference from an LCD slot, trigger condition or alert condition remains.
                    table.ForeignKey(
                        name: "FK_SensorChannels_Sensors_SensorId",
                        column: x => x.SensorId,
                        principalTable: "Sensors",
                        principalColumn: "SensorId",
                        onDelete: ReferentialAction.Cascade);
                });

            // The unique SensorId index below allows at most one derived config per sensor.
            // EmptyDistanceCm and FullDistanceCm are nullable doubles, so a config can be stored
            // without either distance.
            migrationBuilder.CreateTable(
                name: "SensorDerivedConfigs",
                columns: table => new
                {
                    SensorDerivedConfigId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SensorId = table.Column<int>(type: "integer", nullable: false),
                    Purpose = table.Column<string>(type: "text", nullable: false),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    EmptyDistanceCm = table.Column<double>(type: "double precision", nullable: true),
                    FullDistanceCm = table.Column<double>(type: "double precision", nullable: true),
                    FeedsWeatherStation = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SensorDerivedConfigs", x => x.SensorDerivedConfigId);
                    table.ForeignKey(
                        name: "FK_SensorDerivedConfigs_Sensors_SensorId",
                        column: x => x.SensorId,
                        principalTable: "Sensors",
                        principalColumn: "SensorId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after both BoardLcdConfigs and SensorChannels. SensorChannelId is nullable,
            // so a slot can exist without a channel. SlotIndex has no unique index, so the
            // database does not stop two slots of one config from sharing an index.
            migrationBuilder.CreateTable(
                name: "BoardLcdContentSlots",
                columns: table => new
                {
                    BoardLcdContentSlotId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    BoardLcdConfigId = table.Column<int>(type: "integer", nullable: false),
                    SlotIndex = table.Column<int>(type: "integer", nullable: false),
                    ContentType = table.Column<string>(type: "text", nullable: false),
                    SensorChannelId = table.Column<int>(type: "integer", nullable: true),
                    CustomText = table.Column<string>(type: "text", nullable: false),
                    Label = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BoardLcdContentSlots", x => x.BoardLcdContentSlotId);
                    // Deleting an LCD config deletes all its slots.
                    table.ForeignKey(
                        name: "FK_BoardLcdContentSlots_BoardLcdConfigs_BoardLcdConfigId",
                        column: x => x.BoardLcdConfigId,
                        principalTable: "BoardLcdConfigs",
                        principalColumn: "BoardLcdConfigId",
                        onDelete: ReferentialAction.Cascade);
                    // RESTRICT blocks deleting a SensorChannels row while any slot still points at
                    // it. The slot's SensorChannelId has to be cleared, or the slot deleted,
                    // before the channel can go. Slots with a null channel never block.
                    table.ForeignKey(
                        name: "FK_BoardLcdContentSlots_SensorChannels_SensorChannelId",
                        column: x => x.SensorChannelId,
                        principalTable: "SensorChannels",
                        principalColumn: "SensorChannelId",
                        onDelete: ReferentialAction.Restrict);
                });

            // Both SensorId and SensorChannelId are required and each has its own foreign key. The
            // schema does not check that the channel belongs to the given sensor. WarnThreshold
            // and CriticalThreshold are nullable, so a widget can have neither, one or both.
            migrationBuilder.CreateTable(
                name: "DashboardWidgetConfigs",
                columns: table => new
                {
                    DashboardWidgetConfigId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SensorId = table.Column<int>(type: "integer", nullable: false),
                    SensorChannelId = table.Column<int>(type: "integer", nullable: false),
                    WidgetType = table.Column<string>(type: "text", nullable: false),
                    Title = table.Column<string>(type: "text", nullable: false),
                    Hours = table.Column<int>(type: "integer", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    AccentColor = table.Column<string>(type: "text", nullable: false),
                    WarnThreshold = table.Column<double>(type: "double precision", nullable: true),
                    CriticalThreshold = table.Column<double>(type: "double precision", nullable: true),
                    HigherIsWorse = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DashboardWidgetConfigs", x => x.DashboardWidgetConfigId);
                    // Deleting the channel deletes the widget.
                    table.ForeignKey(
                        name: "FK_DashboardWidgetConfigs_SensorChannels_SensorChannelId",
                        column: x => x.SensorChannelId,
                        principalTable: "SensorChannels",
                        principalColumn: "SensorChannelId",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting the sensor also deletes the widget, so either parent's removal is
                    // enough.
                    table.ForeignKey(
                        name: "FK_DashboardWidgetConfigs_Sensors_SensorId",
                        column: x => x.SensorId,
                        principalTable: "Sensors",
                        principalColumn: "SensorId",
                        onDelete: ReferentialAction.Cascade);
                });

            // The value columns are all nullable and none is required by the schema, so which of
            // them a row fills is left to the code that writes it. SortOrder is required but not
            // unique.
            migrationBuilder.CreateTable(
                name: "OutputSensorTriggerConditions",
                columns: table => new
                {
                    OutputSensorTriggerConditionId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    OutputSensorTriggerRuleId = table.Column<int>(type: "integer", nullable: false),
                    SensorChannelId = table.Column<int>(type: "integer", nullable: false),
                    Operator = table.Column<string>(type: "text", nullable: false),
                    NumericValue = table.Column<double>(type: "double precision", nullable: true),
                    SecondNumericValue = table.Column<double>(type: "double precision", nullable: true),
                    BooleanValue = table.Column<bool>(type: "boolean", nullable: true),
                    TextValue = table.Column<string>(type: "text", nullable: true),
                    SortOrder = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OutputSensorTriggerConditions", x => x.OutputSensorTriggerConditionId);
                    // The name is cut to 63 characters, PostgreSQL's identifier limit, and ends in
                    // a tilde. Any later reference to this constraint must use the text exactly as
                    // written, tilde included. Deleting a rule deletes its conditions.
                    table.ForeignKey(
                        name: "FK_OutputSensorTriggerConditions_OutputSensorTriggerRules_Outp~",
                        column: x => x.OutputSensorTriggerRuleId,
                        principalTable: "OutputSensorTriggerRules",
                        principalColumn: "OutputSensorTriggerRuleId",
                        onDelete: ReferentialAction.Cascade);
                    // RESTRICT means a channel used by any output trigger condition cannot be
                    // deleted until those conditions are removed or repointed.
                    table.ForeignKey(
                        name: "FK_OutputSensorTriggerConditions_SensorChannels_SensorChannelId",
                        column: x => x.SensorChannelId,
                        principalTable: "SensorChannels",
                        principalColumn: "SensorChannelId",
                        onDelete: ReferentialAction.Restrict);
                });

            // Unlike the other two condition tables, this one has an IsEnabled flag and a creation
            // time but no SortOrder. Only SensorChannelId carries a foreign key. ScheduleId is a
            // plain required integer with no foreign key or index here.
            migrationBuilder.CreateTable(
                name: "ScheduleSensorConditions",
                columns: table => new
                {
                    ScheduleSensorConditionId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ScheduleId = table.Column<int>(type: "integer", nullable: false),
                    SensorChannelId = table.Column<int>(type: "integer", nullable: false),
                    Operator = table.Column<string>(type: "text", nullable: false),
                    NumericValue = table.Column<double>(type: "double precision", nullable: true),
                    SecondNumericValue = table.Column<double>(type: "double precision", nullable: true),
                    BooleanValue = table.Column<bool>(type: "boolean", nullable: true),
                    TextValue = table.Column<string>(type: "text", nullable: true),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ScheduleSensorConditions", x => x.ScheduleSensorConditionId);
                    // Here the channel key uses CASCADE, not RESTRICT, so deleting a channel
                    // silently deletes these conditions instead of blocking the delete as the
                    // alert and output trigger conditions do.
                    table.ForeignKey(
                        name: "FK_ScheduleSensorConditions_SensorChannels_SensorChannelId",
                        column: x => x.SensorChannelId,
                        principalTable: "SensorChannels",
                        principalColumn: "SensorChannelId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Same value layout as the output trigger conditions: an operator and nullable
            // numeric, second numeric, boolean and text values, ordered by SortOrder.
            migrationBuilder.CreateTable(
                name: "SensorAlertConditions",
                columns: table => new
                {
                    SensorAlertConditionId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SensorAlertRuleId = table.Column<int>(type: "integer", nullable: false),
                    SensorChannelId = table.Column<int>(type: "integer", nullable: false),
                    Operator = table.Column<string>(type: "text", nullable: false),
                    NumericValue = table.Column<double>(type: "double precision", nullable: true),
                    SecondNumericValue = table.Column<double>(type: "double precision", nullable: true),
                    BooleanValue = table.Column<bool>(type: "boolean", nullable: true),
                    TextValue = table.Column<string>(type: "text", nullable: true),
                    SortOrder = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SensorAlertConditions", x => x.SensorAlertConditionId);
                    // Deleting an alert rule deletes its conditions together with its events.
                    table.ForeignKey(
                        name: "FK_SensorAlertConditions_SensorAlertRules_SensorAlertRuleId",
                        column: x => x.SensorAlertRuleId,
                        principalTable: "SensorAlertRules",
                        principalColumn: "SensorAlertRuleId",
                        onDelete: ReferentialAction.Cascade);
                    // RESTRICT means a channel referenced by any alert condition cannot be deleted
                    // until the condition is removed or repointed.
                    table.ForeignKey(
                        name: "FK_SensorAlertConditions_SensorChannels_SensorChannelId",
                        column: x => x.SensorChannelId,
                        principalTable: "SensorChannels",
                        principalColumn: "SensorChannelId",
                        onDelete: ReferentialAction.Restrict);
                });

            // Holds one value per channel per packet. NumericValue and BooleanValue are nullable,
            // but TextValue is NOT NULL, so each row must carry at least an empty string there.
            // Both timestamps are stored on every row and each is indexed together with the
            // channel below.
            migrationBuilder.CreateTable(
                name: "SensorReadingValues",
                columns: table => new
                {
                    SensorReadingValueId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SensorReadingPacketId = table.Column<int>(type: "integer", nullable: false),
                    SensorChannelId = table.Column<int>(type: "integer", nullable: false),
                    NumericValue = table.Column<double>(type: "double precision", nullable: true),
                    BooleanValue = table.Column<bool>(type: "boolean", nullable: true),
                    TextValue = table.Column<string>(type: "text", nullable: false),
                    CapturedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ReceivedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SensorReadingValues", x => x.SensorReadingValueId);
                    // Deleting a channel deletes all of its stored readings.
                    table.ForeignKey(
                        name: "FK_SensorReadingValues_SensorChannels_SensorChannelId",
                        column: x => x.SensorChannelId,
                        principalTable: "SensorChannels",
                        principalColumn: "SensorChannelId",
                        onDelete: ReferentialAction.Cascade);
                    // This name is also cut to the 63-character limit and ends in a tilde.
                    // Deleting a packet deletes every value that came from it.
                    table.ForeignKey(
                        name: "FK_SensorReadingValues_SensorReadingPackets_SensorReadingPacke~",
                        column: x => x.SensorReadingPacketId,
                        principalTable: "SensorReadingPackets",
                        principalColumn: "SensorReadingPacketId",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_AppUsers_Email",
                table: "AppUsers",
                column: "Email",
                unique: true);

            // Same rule for usernames: a second account with an identical Username is refused with
            // a unique violation.
            migrationBuilder.CreateIndex(
                name: "IX_AppUsers_Username",
                table: "AppUsers",
                column: "Username",
                unique: true);

            // PostgreSQL does not index foreign key columns on its own; it only indexes primary
            // keys and unique constraints. The non-unique indexes on FK columns below are what
            // keep lookups by parent, and the checks run when a parent is deleted, from scanning
            // the whole child table.
            migrationBuilder.CreateIndex(
                name: "IX_BoardDevices_BoardVariantId",
                table: "BoardDevices",
                column: "BoardVariantId");

            // Unique on RoleId: inserting a second board for a role that already has one fails.
            // This makes the Roles to BoardDevices link one-to-one.
            migrationBuilder.CreateIndex(
                name: "IX_BoardDevices_RoleId",
                table: "BoardDevices",
                column: "RoleId",
                unique: true);

            // At most one LCD config per board. A second config row for the same BoardId is
            // rejected.
            migrationBuilder.CreateIndex(
                name: "IX_BoardLcdConfigs_BoardId",
                table: "BoardLcdConfigs",
                column: "BoardId",
                unique: true);

            // Supports loading all slots of a config and the cascade from BoardLcdConfigs.
            migrationBuilder.CreateIndex(
                name: "IX_BoardLcdContentSlots_BoardLcdConfigId",
                table: "BoardLcdContentSlots",
                column: "BoardLcdConfigId");

            // Supports the RESTRICT check when a channel is deleted. Rows with a null
            // SensorChannelId are stored in the index too but match no channel.
            migrationBuilder.CreateIndex(
                name: "IX_BoardLcdContentSlots_SensorChannelId",
                table: "BoardLcdContentSlots",
                column: "SensorChannelId");

            // These two indexes cover both cascading foreign keys of the install table, one per
            // parent.
            migrationBuilder.CreateIndex(
                name: "IX_BoardPackageInstalls_BoardId",
                table: "BoardPackageInstalls",
                column: "BoardId");

            migrationBuilder.CreateIndex(
                name: "IX_BoardPackageInstalls_EspPackageId",
                table: "BoardPackageInstalls",
                column: "EspPackageId");

            // At most one sensor config row per board.
            migrationBuilder.CreateIndex(
                name: "IX_BoardSensorConfigs_BoardId",
                table: "BoardSensorConfigs",
                column: "BoardId",
                unique: true);

            // One index per foreign key of the widget table, each serving its own cascade.
            migrationBuilder.CreateIndex(
                name: "IX_DashboardWidgetConfigs_SensorChannelId",
                table: "DashboardWidgetConfigs",
                column: "SensorChannelId");

            migrationBuilder.CreateIndex(
                name: "IX_DashboardWidgetConfigs_SensorId",
                table: "DashboardWidgetConfigs",
                column: "SensorId");

            // Supports listing a board's builds and the cascade from BoardDevices.
            migrationBuilder.CreateIndex(
                name: "IX_EspFirmwareBuilds_BoardId",
                table: "EspFirmwareBuilds",
                column: "BoardId");

            // Non-unique index on the build Status text, serving queries that select builds by
            // status.
            migrationBuilder.CreateIndex(
                name: "IX_EspFirmwareBuilds_Status",
                table: "EspFirmwareBuilds",
                column: "Status");

            // Serves range queries over when triggers fired. The table's composite primary key
            // already covers lookups that start with ScheduleId.
            migrationBuilder.CreateIndex(
                name: "IX_FiredTriggers_FiredAt",
                table: "FiredTriggers",
                column: "FiredAt");

            // At most one license state per installation id. A second row with the same
            // InstallationId is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_LicenseStates_InstallationId",
                table: "LicenseStates",
                column: "InstallationId",
                unique: true);

            // Supports loading an output's schedules and the cascade from RoleOutputs.
            migrationBuilder.CreateIndex(
                name: "IX_OutputSchedules_OutputId",
                table: "OutputSchedules",
                column: "OutputId");

            migrationBuilder.CreateIndex(
                name: "IX_OutputSensorTriggerConditions_OutputSensorTriggerRuleId",
                table: "OutputSensorTriggerConditions",
                column: "OutputSensorTriggerRuleId");

            migrationBuilder.CreateIndex(
                name: "IX_OutputSensorTriggerConditions_SensorChannelId",
                table: "OutputSensorTriggerConditions",
                column: "SensorChannelId");

            // Indexes the legacy id for lookups even though no foreign key uses it.
            migrationBuilder.CreateIndex(
                name: "IX_OutputSensorTriggerRules_LegacyOutputSensorTriggerId",
                table: "OutputSensorTriggerRules",
                column: "LegacyOutputSensorTriggerId");

            migrationBuilder.CreateIndex(
                name: "IX_OutputSensorTriggerRules_OutputId",
                table: "OutputSensorTriggerRules",
                column: "OutputId");

            // Non-unique, so many tokens may share an expiry time. It serves range queries over
            // ExpiresAtUtc.
            migrationBuilder.CreateIndex(
                name: "IX_PasswordResetTokens_ExpiresAtUtc",
                table: "PasswordResetTokens",
                column: "ExpiresAtUtc");

            // Unique on TokenHash: two tokens with the same hash cannot coexist, so each hash maps
            // to at most one row.
            migrationBuilder.CreateIndex(
                name: "IX_PasswordResetTokens_TokenHash",
                table: "PasswordResetTokens",
                column: "TokenHash",
                unique: true);

            // Supports finding a user's tokens and the cascade from AppUsers.
            migrationBuilder.CreateIndex(
                name: "IX_PasswordResetTokens_UserId",
                table: "PasswordResetTokens",
                column: "UserId");

            // Unique on the pair, not on each column. Role 3 may have outputs 1 and 2 and role 4
            // may also have an output 1, but role 3 cannot have two outputs numbered 1. RoleId is
            // the leading column, so this index also serves the foreign key, and no separate
            // RoleId index is created.
            migrationBuilder.CreateIndex(
                name: "IX_RoleOutputs_RoleId_LocalOutputNo",
                table: "RoleOutputs",
                columns: new[] { "RoleId", "LocalOutputNo" },
                unique: true);

            // Supports the CASCADE from SensorChannels for schedule conditions.
            migrationBuilder.CreateIndex(
                name: "IX_ScheduleSensorConditions_SensorChannelId",
                table: "ScheduleSensorConditions",
                column: "SensorChannelId");

            // Supports loading a rule's conditions and the cascade from SensorAlertRules.
            migrationBuilder.CreateIndex(
                name: "IX_SensorAlertConditions_SensorAlertRuleId",
                table: "SensorAlertConditions",
                column: "SensorAlertRuleId");

            migrationBuilder.CreateIndex(
                name: "IX_SensorAlertConditions_SensorChannelId",
                table: "SensorAlertConditions",
                column: "SensorChannelId");

            // Rule-id and trigger-time indexes on the event table: one serves per-rule history and
            // the cascade, the other serves time-range queries.
            migrationBuilder.CreateIndex(
                name: "IX_SensorAlertEvents_SensorAlertRuleId",
                table: "SensorAlertEvents",
                column: "SensorAlertRuleId");

            migrationBuilder.CreateIndex(
                name: "IX_SensorAlertEvents_TriggeredAtUtc",
                table: "SensorAlertEvents",
                column: "TriggeredAtUtc");

            // Supports loading a sensor's channels and the cascade from Sensors.
            migrationBuilder.CreateIndex(
                name: "IX_SensorChannels_SensorId",
                table: "SensorChannels",
                column: "SensorId");

            // At most one derived config per sensor.
            migrationBuilder.CreateIndex(
                name: "IX_SensorDerivedConfigs_SensorId",
                table: "SensorDerivedConfigs",
                column: "SensorId",
                unique: true);

            // SensorChannelId leads both composite reading indexes, so together they also serve
            // the foreign key from SensorChannels without a single-column index. This one fits
            // queries that filter by channel and a range of capture times.
            migrationBuilder.CreateIndex(
                name: "IX_SensorReadingValues_SensorChannelId_CapturedAtUtc",
                table: "SensorReadingValues",
                columns: new[] { "SensorChannelId", "CapturedAtUtc" });

            // The same shape keyed on receive time, for queries that select a channel's readings
            // by when they arrived.
            migrationBuilder.CreateIndex(
                name: "IX_SensorReadingValues_SensorChannelId_ReceivedAtUtc",
                table: "SensorReadingValues",
                columns: new[] { "SensorChannelId", "ReceivedAtUtc" });

            // Supports finding a packet's values and the cascade from SensorReadingPackets.
            migrationBuilder.CreateIndex(
                name: "IX_SensorReadingValues_SensorReadingPacketId",
                table: "SensorReadingValues",
                column: "SensorReadingPacketId");

            // Unique per board: board 2 cannot have two sensors numbered 1, while board 3 may
            // reuse 1. BoardId leads the pair, so this also serves the foreign key from
            // BoardDevices.
            migrationBuilder.CreateIndex(
                name: "IX_Sensors_BoardId_LocalSensorNo",
                table: "Sensors",
                columns: new[] { "BoardId", "LocalSensorNo" },
                unique: true);

            // Supports the cascade from SensorTypes and lookups of sensors by type.
            migrationBuilder.CreateIndex(
                name: "IX_Sensors_SensorTypeId",
                table: "Sensors",
                column: "SensorTypeId");

            // Supports loading a type's channel definitions and the cascade from SensorTypes.
            migrationBuilder.CreateIndex(
                name: "IX_SensorTypeChannels_SensorTypeId",
                table: "SensorTypeChannels",
                column: "SensorTypeId");

            migrationBuilder.CreateIndex(
                name: "IX_VideoFeeds_RoleId",
                table: "VideoFeeds",
                column: "RoleId");

            // Non-unique, so two feeds of one role may share a SortOrder. It serves ordered
            // listing of a role's feeds.
            migrationBuilder.CreateIndex(
                name: "IX_VideoFeeds_RoleId_SortOrder",
                table: "VideoFeeds",
                columns: new[] { "RoleId", "SortOrder" });
        }

        /// <summary>
        /// Reverses Up by dropping every table it created. Dropping a table also drops its indexes
        /// and constraints, so no separate index drops are needed. All rows in these tables are
        /// lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drop order matters. A table is dropped only after every table with a foreign key
            // pointing at it. Tables that nothing references and leaf tables go first, and the
            // shared parents Roles, BoardVariants, SensorTypes and BoardDevices go near the end.
            migrationBuilder.DropTable(
                name: "AppThemeSettings");

            // Dropped before BoardLcdConfigs and SensorChannels, both of which it references.
            migrationBuilder.DropTable(
                name: "BoardLcdContentSlots");

            migrationBuilder.DropTable(
                name: "BoardPackageInstalls");

            migrationBuilder.DropTable(
                name: "BoardSensorConfigs");

            migrationBuilder.DropTable(
                name: "BoardWifiSettings");

            migrationBuilder.DropTable(
                name: "BugReportSettings");

            // Dropped before SensorChannels and Sensors, its two parents.
            migrationBuilder.DropTable(
                name: "DashboardWidgetConfigs");

            migrationBuilder.DropTable(
                name: "EmailSettings");

            migrationBuilder.DropTable(
                name: "EspFirmwareBuilds");

            migrationBuilder.DropTable(
                name: "FiredTriggers");

            migrationBuilder.DropTable(
                name: "LicenseStates");

            // Dropped ahead of OutputSensorTriggerRules and SensorChannels, since it references
            // both.
            migrationBuilder.DropTable(
                name: "OutputSensorTriggerConditions");

            migrationBuilder.DropTable(
                name: "OutputSensorTriggers");

            // Dropped before AppUsers so its cascading key no longer blocks that drop.
            migrationBuilder.DropTable(
                name: "PasswordResetTokens");

            migrationBuilder.DropTable(
                name: "ScheduleSensorConditions");

            migrationBuilder.DropTable(
                name: "SensorAlertConditions");

            migrationBuilder.DropTable(
                name: "SensorAlertEvents");

            migrationBuilder.DropTable(
                name: "SensorDerivedConfigs");

            // Dropped before SensorChannels and SensorReadingPackets, both of which it references.
            migrationBuilder.DropTable(
                name: "SensorReadingValues");

            migrationBuilder.DropTable(
                name: "TimeDisplaySettings");

            // Dropped before Roles, its parent.
            migrationBuilder.DropTable(
                name: "VideoFeeds");

            migrationBuilder.DropTable(
                name: "WeatherForecasts");

            migrationBuilder.DropTable(
                name: "WeatherStationSettings");

            // BoardLcdConfigs can go now because its slots were dropped above. It must go before
            // BoardDevices.
            migrationBuilder.DropTable(
                name: "BoardLcdConfigs");

            migrationBuilder.DropTable(
                name: "EspPackages");

            // Its conditions are already gone, and it must be dropped before RoleOutputs.
            migrationBuilder.DropTable(
                name: "OutputSensorTriggerRules");

            migrationBuilder.DropTable(
                name: "AppUsers");

            // Must precede RoleOutputs, its parent.
            migrationBuilder.DropTable(
                name: "OutputSchedules");

            migrationBuilder.DropTable(
                name: "SensorAlertRules");

            // Every table that references channels, whether slots, widgets, conditions or
            // readings, was dropped earlier. This must come before Sensors.
            migrationBuilder.DropTable(
                name: "SensorChannels");

            migrationBuilder.DropTable(
                name: "SensorReadingPackets");

            // Schedules and trigger rules that reference outputs are gone, so outputs can be
            // dropped before Roles.
            migrationBuilder.DropTable(
                name: "RoleOutputs");

            migrationBuilder.DropTable(
                name: "SensorTypeChannels");

            // Sensors follows its channels and derived configs and precedes BoardDevices and
            // SensorTypes.
            migrationBuilder.DropTable(
                name: "Sensors");

            // All board children were dropped above. BoardDevices must go before BoardVariants and
            // Roles, which it references.
            migrationBuilder.DropTable(
                name: "BoardDevices");

            migrationBuilder.DropTable(
                name: "SensorTypes");

            migrationBuilder.DropTable(
                name: "BoardVariants");

            // Roles is dropped last because boards, outputs and feeds all referenced it.
            migrationBuilder.DropTable(
                name: "Roles");
        }
    }
}
