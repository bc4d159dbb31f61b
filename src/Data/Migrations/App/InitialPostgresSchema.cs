using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EvdeLia.Data.Migrations.App
{
    public partial class InitialPostgresSchema : Migration
    {
        /// <summary>
        /// Drops every table the initial schema creates; after rollback the schema holds none of
        /// them. Order matters: a table must go before any table it references, or PostgreSQL
        /// rejects the drop while a foreign key still points at it.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables in this first group are dropped before the parent tables further down that
            // they depend on.
            migrationBuilder.DropTable(
                name: "AppThemeSettings");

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

            migrationBuilder.DropTable(
                name: "OutputSensorTriggerConditions");

            migrationBuilder.DropTable(
                name: "OutputSensorTriggers");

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

            migrationBuilder.DropTable(
                name: "SensorReadingValues");

            migrationBuilder.DropTable(
                name: "VideoFeeds");

            // From here the drops reach tables that earlier ones depended on, so none of these can
            // move above the tables dropped before them.
            migrationBuilder.DropTable(
                name: "BoardLcdConfigs");

            migrationBuilder.DropTable(
                name: "EspPackages");

            migrationBuilder.DropTable(
                name: "OutputSensorTriggerRules");

            migrationBuilder.DropTable(
                name: "AppUsers");

            migrationBuilder.DropTable(
                name: "OutputSchedules");

            migrationBuilder.DropTable(
                name: "SensorAlertRules");

            migrationBuilder.DropTable(
                name: "SensorChannels");

            migrationBuilder.DropTable(
                name: "SensorReadingPackets");

            migrationBuilder.DropTable(
                name: "RoleOutputs");

            migrationBuilder.DropTable(
                name: "SensorTypeChannels");

            // Sensors goes after SensorChannels, SensorReadingPackets and the alert and trigger
            // tables that depend on it.
            migrationBuilder.DropTable(
                name: "Sensors");

            // BoardDevices goes after the board-specific tables dropped earlier.
            migrationBuilder.DropTable(
                name: "BoardDevices");

            migrationBuilder.DropTable(
                name: "SensorTypes");

            migrationBuilder.DropTable(
                name: "BoardVariants");

            // Roles is dropped last, after RoleOutputs and AppUsers, which depend on it.
            migrationBuilder.DropTable(
                name: "Roles");
        }
    }
}
