using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TeldaRex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TeldaRexDbContext))]
    [Migration("20261109092738_RepairMetalSnapshots")]
    public partial class RepairMetalSnapshots : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Migration 20260902070000_ConsolidateInvestmentMetalSnapshots.cs added a
            // nullable `Source` column to the MetalSnapshots table.  However the model
            // snapshot file was not regenerated at that time, so EF Core's
            // pending-changes check fired on every startup and failed the build/run.
            // This migration reconciles the snapshot with the real schema: it adds the
            // missing column (idempotently, since fresh databases already run migrations
            // in order and would otherwise double-add it) and its paired index.

            migrationBuilder.Sql(
                """
                DO $$
                BEGIN
                    IF NOT EXISTS (
                        SELECT 1 FROM information_schema.columns
                        WHERE table_name = 'MetalSnapshots' AND column_name = 'Source'
                    ) THEN
                        ALTER TABLE "MetalSnapshots" ADD COLUMN "Source" character varying(50) NULL;
                    END IF;

                    IF NOT EXISTS (
                        SELECT 1 FROM pg_indexes
                        WHERE tablename = 'MetalSnapshots'
                          AND indexname = 'IX_MetalSnapshots_UserId_Metal_Source_Vendor_Timestamp'
                    ) THEN
                        CREATE INDEX "IX_MetalSnapshots_UserId_Metal_Source_Vendor_Timestamp"
                            ON "MetalSnapshots" ("UserId", "Metal", "Source", "Vendor", "Timestamp");
                    END IF;
                END $$;
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up in the opposite order, dropping the index before the column. The index
            // covers "Source", and in PostgreSQL dropping the column first would take the index
            // with it, leaving the second check to find nothing. Each step is guarded by the same
            // catalog lookup used in Up, so rolling back works whether or not this migration
            // actually created the column or index, and running it twice does no harm. The index
            // name must match Up's name exactly, or the lookup finds nothing and the index is left
            // behind. The DO $$ block runs as a single PostgreSQL statement, so both steps apply
            // together or the whole rollback fails.
            migrationBuilder.Sql(
                """
                DO $$
                BEGIN
                    IF EXISTS (
                        SELECT 1 FROM pg_indexes
                        WHERE tablename = 'MetalSnapshots'
                          AND indexname = 'IX_MetalSnapshots_UserId_Metal_Source_Vendor_Timestamp'
                    ) THEN
                        DROP INDEX "IX_MetalSnapshots_UserId_Metal_Source_Vendor_Timestamp";
                    END IF;

                    IF EXISTS (
                        SELECT 1 FROM information_schema.columns
                        WHERE table_name = 'MetalSnapshots' AND column_name = 'Source'
                    ) THEN
                        ALTER TABLE "MetalSnapshots" DROP COLUMN "Source";
                    END IF;
                END $$;
                """);
        }
    }
}
