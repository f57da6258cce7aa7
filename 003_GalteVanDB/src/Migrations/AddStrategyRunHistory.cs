/*
 * Defines a schema migration that creates the StrategyRunHistory table in the public schema, then
 * adds two indexes on it. The table holds an autoincrement key, text columns for run identity,
 * strategy, symbol, data series and serialized configuration, a favorite flag and a completion
 * time. Up creates the table before the indexes because each index refers to it, while Down throws
 * instead of rolling anything back.
 */
using System;
using GalteVan.DB.DAL;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace GalteVan.DB.Migrations
{
	/// <summary>
	/// Creates StrategyRunHistory — each row is one completed strategy run, stored with its
	/// settings and the full result payload.
	/// </summary>
	[DbContext(typeof(GalteVanContext))]
	[Migration("20260728000000_AddStrategyRunHistory")]
	public class AddStrategyRunHistory : Migration
	{
		protected override void Up( MigrationBuilder migrationBuilder )
		{
			// Every column is declared non-nullable, so each insert must supply all eleven values
			// other than Id.
			migrationBuilder.CreateTable(
				name: "StrategyRunHistory",
				schema: "public",
				columns: table => new
				{
					Id = table.Column<long>( nullable: false )
						.Annotation( "Sqlite:Autoincrement", true ),
					RunCorrelationId = table.Column<string>( nullable: false ),
					Mode = table.Column<string>( nullable: false ),
					WorkItemName = table.Column<string>( nullable: false ),
					StrategyGuid = table.Column<string>( nullable: false ),
					StrategyName = table.Column<string>( nullable: false ),
					StrategyVersion = table.Column<string>( nullable: false ),
					Symbol = table.Column<string>( nullable: false ),
					DataSeries = table.Column<string>( nullable: false ),
					ConfigurationJson = table.Column<string>( nullable: false ),
					IsFavorite = table.Column<bool>( nullable: false ),
					CompletedAtUtc = table.Column<DateTime>( nullable: false )
				},
				constraints: table =>
				{
					// Id is the primary key, and the Sqlite autoincrement annotation fills it in.
					table.PrimaryKey( "PK_StrategyRunHistory", x => x.Id );
				} );
			// Because this index is unique, inserting a second row with an existing
			// RunCorrelationId fails, so each correlation id has at most one stored run.
			migrationBuilder.CreateIndex(
				name: "IX_StrategyRunHistory_RunCorrelationId",
				schema: "public",
				table: "StrategyRunHistory",
				column: "RunCorrelationId",
				unique: true );
			// IsFavorite comes first in this index, so queries filtering on the flag can then
			// range over or sort by CompletedAtUtc within it.
			migrationBuilder.CreateIndex(
				name: "IX_StrategyRunHistory_IsFavorite_CompletedAtUtc",
				schema: "public",
				table: "StrategyRunHistory",
				columns: new[] { "IsFavorite", "CompletedAtUtc" } );
		}

		/// <summary>
		/// Throwing here leaves the table and its rows in place when rolling back past this
		/// migration.
		/// </summary>
		protected override void Down( MigrationBuilder migrationBuilder )
		{
			// Intentionally unsupported: StrategyRunHistory is a forward-only migration.
			throw new NotSupportedException( "Strategy Run History is a forward-only migration." );
		}
	}
}
