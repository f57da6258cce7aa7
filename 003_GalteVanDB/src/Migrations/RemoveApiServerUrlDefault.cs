/*
 * Blanks the ApiServerUrl system option only while it still holds one of the listed preset
 * addresses.
 */
using GalteVan.DB.DAL;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace GalteVan.DB.Migrations
{
    /// <summary>
    /// Remove pre-filled API Server URL from database.
    /// </summary>
    [DbContext(typeof(GalteVanContext))]
    [Migration("20260728004000_RemoveApiServerUrlDefault")]
    public class RemoveApiServerUrlDefault : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Matching is by exact string, so each scheme and trailing-slash variant is listed
            // separately. Any other value is left as it is.
            migrationBuilder.Sql(
                @"UPDATE SystemOptions SET Value = '' WHERE Code = 'ApiServerUrl' AND Value IN ('https://apiserver.example', 'https://apiserver.example/', 'http://apiserver.example', 'http://apiserver.example/', 'apiserver.example');");
        }

        /// <summary>
        /// Left empty, so a rollback keeps the blanked value.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
