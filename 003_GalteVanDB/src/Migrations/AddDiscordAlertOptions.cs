/*
 * Adds five Discord alert settings as rows of the SystemOptions table, all in the 'General'
 * category and 'Alert Services' group. Up inserts each row only when no row with its Code exists,
 * and Down deletes all five rows by Code.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace GalteVan.DB.Migrations;

public class AddDiscordAlertOptions : Migration
{
  /// <summary>
  /// Each statement is an INSERT ... SELECT guarded by WHERE NOT EXISTS on Code. A row that is
  /// already present is left with its current value rather than duplicated or overwritten.
  /// </summary>
  protected override void Up(MigrationBuilder migrationBuilder)
  {
    // Group is backtick-quoted because GROUP is an SQL reserved word. Only this option sets
    // ValueType to 'bool' and keeps its value in ValueBool, starting at 0. The other four leave
    // ValueType NULL and hold text in Value.
    migrationBuilder.Sql("INSERT INTO SystemOptions (Name, Code, Category, `Group`, ValueType, Value, ValueBool, ValueDate, ValueDouble, ValueInt) SELECT 'Discord alerts enabled', 'DiscordEnabled', 'General', 'Alert Services', 'bool', NULL, 0, '0001-01-01 00:00:00', 0, 0 WHERE NOT EXISTS (SELECT 1 FROM SystemOptions WHERE Code = 'DiscordEnabled');");
    migrationBuilder.Sql("INSERT INTO SystemOptions (Name, Code, Category, `Group`, ValueType, Value, ValueBool, ValueDate, ValueDouble, ValueInt) SELECT 'Discord webhook URL', 'DiscordWebhookUrl', 'General', 'Alert Services', NULL, '', 0, '0001-01-01 00:00:00', 0, 0 WHERE NOT EXISTS (SELECT 1 FROM SystemOptions WHERE Code = 'DiscordWebhookUrl');");
    // Seeds the default display name 'GalteVan Alerts'.
    migrationBuilder.Sql("INSERT INTO SystemOptions (Name, Code, Category, `Group`, ValueType, Value, ValueBool, ValueDate, ValueDouble, ValueInt) SELECT 'Discord bot name', 'DiscordUsername', 'General', 'Alert Services', NULL, 'GalteVan Alerts', 0, '0001-01-01 00:00:00', 0, 0 WHERE NOT EXISTS (SELECT 1 FROM SystemOptions WHERE Code = 'DiscordUsername');");
    migrationBuilder.Sql("INSERT INTO SystemOptions (Name, Code, Category, `Group`, ValueType, Value, ValueBool, ValueDate, ValueDouble, ValueInt) SELECT 'Discord bot token', 'DiscordBotToken', 'General', 'Alert Services', NULL, '', 0, '0001-01-01 00:00:00', 0, 0 WHERE NOT EXISTS (SELECT 1 FROM SystemOptions WHERE Code = 'DiscordBotToken');");
    migrationBuilder.Sql("INSERT INTO SystemOptions (Name, Code, Category, `Group`, ValueType, Value, ValueBool, ValueDate, ValueDouble, ValueInt) SELECT 'Discord channel ID', 'DiscordChannelId', 'General', 'Alert Services', NULL, '', 0, '0001-01-01 00:00:00', 0, 0 WHERE NOT EXISTS (SELECT 1 FROM SystemOptions WHERE Code = 'DiscordChannelId');");
  }

  protected override void Down(MigrationBuilder migrationBuilder)
  {
    // Deletes by Code alone, so it also removes rows that already existed before Up skipped
    // inserting them.
    migrationBuilder.Sql("DELETE FROM SystemOptions WHERE Code IN ('DiscordEnabled', 'DiscordWebhookUrl', 'DiscordUsername', 'DiscordBotToken', 'DiscordChannelId');");
  }
}
