using EvdeLia.Models;
using EvdeLia.Services.Security;
using Microsoft.EntityFrameworkCore;

namespace EvdeLia.Data
{
    // Existing app data lives in the Postgres A-HAPv2 database.
    // This context no longer defines an SQLite file connection string.
    // AppDbContextDesignTimeFactory only gives design-time (dotnet ef) migration
    // commands a non-production target; runtime still uses ConnectionStrings:DefaultConnection.
    public class AppDbContext : DbContext
    {
        /// <summary>
        /// Options come from the caller; the runtime host and the design-time factory each supply
        /// their own provider and connection string.
        /// </summary>
        public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
        {
        }

        public DbSet<Role> Roles { get; set; }
        public DbSet<OutputSensorTrigger> OutputSensorTriggers { get; set; }
        public DbSet<OutputSensorTriggerRule> OutputSensorTriggerRules { get; set; }
        public DbSet<OutputSensorTriggerCondition> OutputSensorTriggerConditions { get; set; }
        public DbSet<SensorAlertRule> SensorAlertRules { get; set; }
        public DbSet<SensorAlertCondition> SensorAlertConditions { get; set; }
        public DbSet<SensorAlertEvent> SensorAlertEvents { get; set; }
        public DbSet<BugReportSettings> BugReportSettings { get; set; }
        public DbSet<AppThemeSettings> AppThemeSettings { get; set; }
        public DbSet<TimeDisplaySettings> TimeDisplaySettings { get; set; }
        public DbSet<RoleOutput> RoleOutputs { get; set; }
        public DbSet<OutputSchedule> OutputSchedules { get; set; }
        public DbSet<BoardDevice> BoardDevices { get; set; }
        public DbSet<AppUser> AppUsers { get; set; }
        public DbSet<EmailSettings> EmailSettings { get; set; }
        public DbSet<PasswordResetToken> PasswordResetTokens { get; set; }
        public DbSet<FiredTrigger> FiredTriggers { get; set; }
        public DbSet<LicenseState> LicenseStates { get; set; }

        // Flexible sensor / frame framework
        public DbSet<SensorType> SensorTypes { get; set; }
        public DbSet<SensorTypeChannel> SensorTypeChannels { get; set; }
        public DbSet<Sensor> Sensors { get; set; }
        public DbSet<SensorChannel> SensorChannels { get; set; }
        public DbSet<SensorReadingPacket> SensorReadingPackets { get; set; }
        public DbSet<SensorReadingValue> SensorReadingValues { get; set; }
        public DbSet<SensorDerivedConfig> SensorDerivedConfigs { get; set; }
        public DbSet<ScheduleSensorCondition> ScheduleSensorConditions { get; set; }
        public DbSet<VideoFeed> VideoFeeds { get; set; }
        public DbSet<DashboardWidgetConfig> DashboardWidgetConfigs { get; set; }
        public DbSet<BoardVariant> BoardVariants { get; set; }

        // Normalised ESP firmware package registry + per-board install tracker.
        public DbSet<EspPackage> EspPackages { get; set; }
        public DbSet<BoardPackageInstall> BoardPackageInstalls { get; set; }

        // Per-slave-board sensor wiring. The IP lives on BoardDevice; this
        // table holds the sensor-set specific config (sensor_config.json)
        // that the board fetches and acknowledges.
        public DbSet<BoardSensorConfig> BoardSensorConfigs { get; set; }

        // Optional LCD builder. One config per LCD-bearing board. Slot
        // definitions live in BoardLcdContentSlots. The firmware build
        // writes the display into the board's sketch.
        public DbSet<BoardLcdConfig> BoardLcdConfigs { get; set; }
        public DbSet<BoardLcdContentSlot> BoardLcdContentSlots { get; set; }

        // Cloud build pipeline. One row per server-
        // compiled firmware artefact.
        public DbSet<EspFirmwareBuild> EspFirmwareBuilds { get; set; }

        // WiFi credentials written into the generated board firmware;
        // edited on the Settings page.
        public DbSet<BoardWifiSettings> BoardWifiSettings { get; set; }
        public DbSet<WeatherStationSettings> WeatherStationSettings { get; set; }
        public DbSet<WeatherForecast> WeatherForecasts { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Runs the base configuration first so the explicit mappings below refine it rather
            // than being overwritten.
            base.OnModelCreating(modelBuilder);

            // RoleOutput belongs to a Role
            modelBuilder.Entity<RoleOutput>()
                .HasOne(o => o.Role)
                .WithMany(r => r.Outputs)
                .HasForeignKey(o => o.RoleId)
                .OnDelete(DeleteBehavior.Cascade);

            // Composite unique index: no duplicate LocalOutputNo per role
            modelBuilder.Entity<RoleOutput>()
                .HasIndex(o => new { o.RoleId, o.LocalOutputNo })
                .IsUnique();

            // OutputSchedule -> RoleOutput
            modelBuilder.Entity<OutputSchedule>()
                .HasOne<RoleOutput>(s => s.Output)
                .WithMany()
                .HasForeignKey(s => s.OutputId)
                .OnDelete(DeleteBehavior.Cascade);

            // The schedule pages hold these dates as the server's local time (the mobile API sends
            // UTC); they are stored as UTC and read back as local time.
            modelBuilder.Entity<OutputSchedule>().Property(s => s.ScheduleEndsAt)
                .HasConversion(v => v!.Value.ToUniversalTime(), v => v.ToLocalTime());
            modelBuilder.Entity<OutputSchedule>().Property(s => s.OneTimeDate)
                .HasConversion(v => v!.Value.ToUniversalTime(), v => v.ToLocalTime());

            // BoardDevice belongs to a Role
            modelBuilder.Entity<BoardDevice>()
                .HasOne<Role>(b => b.Role)
                .WithMany()
                .HasForeignKey(b => b.RoleId)
                .OnDelete(DeleteBehavior.Cascade);

            // Enforce one board per role - unique index on RoleId
            modelBuilder.Entity<BoardDevice>()
                .HasIndex(b => b.RoleId)
                .IsUnique();

            // VideoFeed belongs to a Role
            modelBuilder.Entity<VideoFeed>()
                .HasOne<Role>(v => v.Role)
                .WithMany()
                .HasForeignKey(v => v.RoleId)
                .OnDelete(DeleteBehavior.Cascade);

            // Single-column index for listing every feed of a role; the composite index below also
            // covers ordering by SortOrder within a role.
            modelBuilder.Entity<VideoFeed>()
                .HasIndex(v => v.RoleId);

            modelBuilder.Entity<VideoFeed>()
                .HasIndex(v => new { v.RoleId, v.SortOrder });

            // Username and Email are each unique on their own, so saving a second user with either
            // value already taken fails at the database.
            modelBuilder.Entity<AppUser>()
                .HasIndex(u => u.Username)
                .IsUnique();

            modelBuilder.Entity<AppUser>()
                .HasIndex(u => u.Email)
                .IsUnique();

            // Deleting a user removes all of that user's reset tokens with it.
            modelBuilder.Entity<PasswordResetToken>()
                .HasOne(t => t.User)
                .WithMany(u => u.PasswordResetTokens)
                .HasForeignKey(t => t.UserId)
                .OnDelete(DeleteBehavior.Cascade);

            // Tokens are looked up by hash, so the unique index both speeds the lookup and rejects
            // a second row carrying the same hash.
            modelBuilder.Entity<PasswordResetToken>()
                .HasIndex(t => t.TokenHash)
                .IsUnique();

            // Supports queries that filter or purge tokens by expiry time.
            modelBuilder.Entity<PasswordResetToken>()
                .HasIndex(t => t.ExpiresAtUtc);

            // At most one licence row can exist per InstallationId.
            modelBuilder.Entity<LicenseState>()
                .HasIndex(l => l.InstallationId)
                .IsUnique();

            // Sensor (physical board) — one row per polled/cloud integration point
            modelBuilder.Entity<Sensor>()
                .HasIndex(s => new { s.BoardId, s.LocalSensorNo })
                .IsUnique();

            // SensorDerivedConfig -> Sensor (cascade; 1:1)
            modelBuilder.Entity<SensorDerivedConfig>()
                .HasOne(c => c.Sensor)
                .WithOne(s => s.DerivedConfig)
                .HasForeignKey<SensorDerivedConfig>(c => c.SensorId)
                .OnDelete(DeleteBehavior.Cascade);

            // The unique index on SensorId makes the 1:1 link hold in the database, so a second
            // derived config for the same sensor is rejected.
            modelBuilder.Entity<SensorDerivedConfig>()
                .HasIndex(c => c.SensorId)
                .IsUnique();

            // Trigger rule -> Output (cascade)
            modelBuilder.Entity<OutputSensorTriggerRule>()
                .HasOne(r => r.Output)
                .WithMany()
                .HasForeignKey(r => r.OutputId)
                .OnDelete(DeleteBehavior.Cascade);

            // Trigger condition -> Rule (cascade)
            modelBuilder.Entity<OutputSensorTriggerCondition>()
                .HasOne(c => c.Rule)
                .WithMany(r => r.Conditions)
                .HasForeignKey(c => c.OutputSensorTriggerRuleId)
                .OnDelete(DeleteBehavior.Cascade);

            // Trigger condition -> SensorChannel (restrict — channel lifecycle owned by Sensor)
            modelBuilder.Entity<OutputSensorTriggerCondition>()
                .HasOne(c => c.SensorChannel)
                .WithMany()
                .HasForeignKey(c => c.SensorChannelId)
                .OnDelete(DeleteBehavior.Restrict);

            // Alert condition -> Rule (cascade)
            modelBuilder.Entity<SensorAlertCondition>()
                .HasOne(c => c.Rule)
                .WithMany(r => r.Conditions)
                .HasForeignKey(c => c.SensorAlertRuleId)
                .OnDelete(DeleteBehavior.Cascade);

            // Restrict: a channel still referenced by an alert condition cannot be deleted until
            // that condition is removed.
            modelBuilder.Entity<SensorAlertCondition>()
                .HasOne(c => c.SensorChannel)
                .WithMany()
                .HasForeignKey(c => c.SensorChannelId)
                .OnDelete(DeleteBehavior.Restrict);

            // Deleting an alert rule also deletes its recorded events, so event history does not
            // outlive the rule.
            modelBuilder.Entity<SensorAlertEvent>()
                .HasOne(e => e.Rule)
                .WithMany()
                .HasForeignKey(e => e.SensorAlertRuleId)
                .OnDelete(DeleteBehavior.Cascade);

            // Non-unique index for finding rules by LegacyOutputSensorTriggerId.
            modelBuilder.Entity<OutputSensorTriggerRule>()
                .HasIndex(r => r.LegacyOutputSensorTriggerId);

            // Indexed for time-ordered or time-ranged event listings.
            modelBuilder.Entity<SensorAlertEvent>()
                .HasIndex(e => e.TriggeredAtUtc);

            // FiredTrigger — composite PK (ScheduleId, TriggerTime, TriggerType).
            // TriggerTime is stored UTC; the composite key lets a single
            // fire row exist per (schedule, fire time, On/Off direction).
            modelBuilder.Entity<FiredTrigger>()
                .HasKey(f => new { f.ScheduleId, f.TriggerTime, f.TriggerType });

            // FiredAt is indexed separately from the key so rows can be found or purged by the
            // time they were recorded.
            modelBuilder.Entity<FiredTrigger>()
                .HasIndex(f => f.FiredAt);

            // BoardDevice → BoardVariant. We use Restrict so a variant can
            // never disappear while a board still points at it; the
            // operator gets a clear error instead of silently dragging
            // down a working board.
            modelBuilder.Entity<BoardDevice>()
                .HasOne(b => b.BoardVariant)
                .WithMany()
                .HasForeignKey(b => b.BoardVariantId)
                .OnDelete(DeleteBehavior.Restrict);

            // BoardLcdConfig -> BoardDevice (cascade; 1:1).
            modelBuilder.Entity<BoardLcdConfig>()
                .HasOne(l => l.Board)
                .WithOne(b => b.LcdConfig)
                .HasForeignKey<BoardLcdConfig>(l => l.BoardId)
                .OnDelete(DeleteBehavior.Cascade);

            // Unique BoardId enforces at most one LCD config per board at the database level.
            modelBuilder.Entity<BoardLcdConfig>()
                .HasIndex(l => l.BoardId)
                .IsUnique();

            // BoardLcdContentSlot -> BoardLcdConfig (cascade) and SensorChannel
            // (restrict; channel lifecycle is owned by Sensor)
            modelBuilder.Entity<BoardLcdContentSlot>()
                .HasOne(s => s.LcdConfig)
                .WithMany(l => l.ContentSlots)
                .HasForeignKey(s => s.BoardLcdConfigId)
                .OnDelete(DeleteBehavior.Cascade);

            // SensorChannel is null for CustomText / Empty slots; the FK
            // must allow null.
            modelBuilder.Entity<BoardLcdContentSlot>()
                .HasOne(s => s.SensorChannel)
                .WithMany()
                .HasForeignKey(s => s.SensorChannelId)
                .OnDelete(DeleteBehavior.Restrict);

            // BoardSensorConfig -> BoardDevice (cascade; 1:1).
            modelBuilder.Entity<BoardSensorConfig>()
                .HasOne(c => c.Board)
                .WithOne(b => b.SensorConfig)
                .HasForeignKey<BoardSensorConfig>(c => c.BoardId)
                .OnDelete(DeleteBehavior.Cascade);

            // Unique BoardId enforces at most one sensor config per board.
            modelBuilder.Entity<BoardSensorConfig>()
                .HasIndex(c => c.BoardId)
                .IsUnique();

            // ESP firmware package registry.
            // BoardPackageInstall: many-to-one to EspPackage and to
            // BoardDevice. EspPackage delete cascades to installs (a
            // package row removed by the operator should clean up its
            // per-board history automatically).
            modelBuilder.Entity<BoardPackageInstall>()
                .HasOne(i => i.Package)
                .WithMany(p => p.Installs)
                .HasForeignKey(i => i.EspPackageId)
                .OnDelete(DeleteBehavior.Cascade);

            // BoardDevice delete also cascades to its install rows.
            modelBuilder.Entity<BoardPackageInstall>()
                .HasOne(i => i.Board)
                .WithMany()
                .HasForeignKey(i => i.BoardId)
                .OnDelete(DeleteBehavior.Cascade);

            // EspFirmwareBuild -> BoardDevice (cascade: deleting a board
            // also clears its build history).
            modelBuilder.Entity<EspFirmwareBuild>()
                .HasOne(b => b.Board)
                .WithMany()
                .HasForeignKey(b => b.BoardId)
                .OnDelete(DeleteBehavior.Cascade);

            // Lookup indexes for a board's builds — the build service asks
            // "any unfinished build for this board?" via (BoardId, Status).
            modelBuilder.Entity<EspFirmwareBuild>()
                .HasIndex(b => b.BoardId);
            // Status has its own index, so queries that filter on status alone can use an index
            // rather than rely on the BoardId index.
            modelBuilder.Entity<EspFirmwareBuild>()
                .HasIndex(b => b.Status);

            // DashboardWidgetConfig - operator-customised gauge overrides.
            // Sensor delete cascades (no widget can outlive its Sensor).
            // SensorChannel delete also cascades for the same reason.
            modelBuilder.Entity<DashboardWidgetConfig>()
                .HasOne(w => w.Sensor)
                .WithMany()
                .HasForeignKey(w => w.SensorId)
                .OnDelete(DeleteBehavior.Cascade);

            // Both the Sensor and SensorChannel paths cascade, so removing either one removes the
            // widget.
            modelBuilder.Entity<DashboardWidgetConfig>()
                .HasOne(w => w.Channel)
                .WithMany()
                .HasForeignKey(w => w.SensorChannelId)
                .OnDelete(DeleteBehavior.Cascade);

            // Time-range chart queries refine on (SensorChannelId, ReceivedAtUtc)
            // and (SensorChannelId, CapturedAtUtc). Composite indexes give the
            // planner a clean range-scan path instead of a sequential scan
            // across every reading row for the channel.
            modelBuilder.Entity<SensorReadingValue>()
                .HasIndex(v => new { v.SensorChannelId, v.ReceivedAtUtc });

            // Separate index on CapturedAtUtc because captured and received times can differ and
            // charts may query either one.
            modelBuilder.Entity<SensorReadingValue>()
                .HasIndex(v => new { v.SensorChannelId, v.CapturedAtUtc });

            // Secret-bearing string columns are stored encrypted at rest.
            // The converter wraps reads and writes transparently.
            var secretConverter = new EncryptedStringValueConverter();

            // The 256-character limit applies to the stored encrypted value, not the plain key, so
            // the ciphertext must fit within it.
            modelBuilder.Entity<LicenseState>()
                .Property(l => l.LicenseKey)
                .HasConversion(secretConverter)
                .HasMaxLength(256);

            // 320 characters is the column limit for the encrypted email text, not for the plain
            // address.
            modelBuilder.Entity<LicenseState>()
                .Property(l => l.ActivationEmail)
                .HasConversion(secretConverter)
                .HasMaxLength(320);

            // The fingerprint hash is encrypted as well, and its 320-character limit applies to
            // the stored ciphertext.
            modelBuilder.Entity<LicenseState>()
                .Property(l => l.MachineFingerprintHash)
                .HasConversion(secretConverter)
                .HasMaxLength(320);
        }
    }
}
