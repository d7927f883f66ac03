/*
 * Moves the uniqueness of a statement file's hash from the whole table to each household: Up swaps
 * the one-column unique index for one on HouseholdId plus FileSha256, and Down swaps it back.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TeldaRex.Infrastructure.Persistence.Migrations
{
    /// <summary>A statement file's hash is unique within its household, not across all of them.</summary>
    public partial class StatementImportHashPerHousehold : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // While this index stands, a second household saving the same file hash would still be
            // rejected.
            migrationBuilder.DropIndex(
                name: "IX_StatementImports_FileSha256",
                table: "StatementImports");

            migrationBuilder.CreateIndex(
                name: "IX_StatementImports_HouseholdId_FileSha256",
                table: "StatementImports",
                columns: new[] { "HouseholdId", "FileSha256" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_StatementImports_HouseholdId_FileSha256",
                table: "StatementImports");

            // Creating this unique index fails if two households already hold the same FileSha256.
            migrationBuilder.CreateIndex(
                name: "IX_StatementImports_FileSha256",
                table: "StatementImports",
                column: "FileSha256",
                unique: true);
        }
    }
}
