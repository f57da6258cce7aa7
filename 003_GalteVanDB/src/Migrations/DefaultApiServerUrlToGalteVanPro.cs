/*
 * Uses raw SQL to rewrite the ApiServerUrl row of SystemOptions so that empty values or listed
 * host values point at one host. Up and Down both normalize the stored value by trimming spaces,
 * stripping trailing slashes and lowercasing before they compare it.
 */
using GalteVan.DB.DAL;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace GalteVan.DB.Migrations
{
	/// <summary>
	/// Sets ApiServerUrl to the default server address for empty values or legacy defaults.
	/// </summary>
	[DbContext(typeof(GalteVanContext))]
	[Migration("20260728010000_DefaultApiServerUrlToGalteVanPro")]
	public class DefaultApiServerUrlToGalteVanPro : Migration
	{
		protected override void Up( MigrationBuilder migrationBuilder )
		{
			migrationBuilder.Sql(
				"UPDATE SystemOptions SET Value = 'https://api-host.example' " +
				"WHERE Code = 'ApiServerUrl' AND (" +
				"Value IS NULL OR TRIM(Value) = '' OR " +
				"LOWER(RTRIM(TRIM(Value), '/')) IN ('legacy-host.example', 'http://legacy-host.example', 'https://legacy-host.example', 'api-host.example', 'http://api-host.example', 'https://api-host.example'));",
				suppressTransaction: false );
		}

		protected override void Down( MigrationBuilder migrationBuilder )
		{
			// Down clears every value that normalizes to the new host, including values that
			// already held it before Up ran.
			migrationBuilder.Sql(
				"UPDATE SystemOptions SET Value = '' WHERE Code = 'ApiServerUrl' AND LOWER(RTRIM(TRIM(Value), '/')) = 'https://api-host.example';",
				suppressTransaction: false );
		}
	}
}
