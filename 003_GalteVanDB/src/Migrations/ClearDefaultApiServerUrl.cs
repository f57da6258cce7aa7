using GalteVan.DB.DAL;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace GalteVan.DB.Migrations;

/// <summary>
/// Clear default API Server URL from database.
/// This prevents connection errors on fresh installations where the URL doesn't exist.
/// </summary>
[DbContext(typeof(GalteVanContext))]
[Migration("20260728003000_ClearDefaultApiServerUrl")]
public class ClearDefaultApiServerUrl : Migration
{
    /// <summary>
    /// Only rows still holding one of the listed pre-filled forms are blanked, so an address the
    /// user entered survives; matching is exact, so other casing or paths stay untouched.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(
            @"UPDATE SystemOptions SET Value = '' WHERE Code = 'ApiServerUrl' AND Value IN ('https://apiserver.example', 'https://apiserver.example/', 'http://apiserver.example', 'http://apiserver.example/', 'apiserver.example');");
    }

    /// <summary>
    /// Down is empty, so rolling back leaves the blanked value as is.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // No need to revert - URL can be empty or set by user
    }
}
