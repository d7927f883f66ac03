/*
 * Reverses the tax planning schema change: removes four planning tables, then returns TaxReturns
 * to one return per household and assessment year by removing MemberId and its index.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TeldaRex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class TaxPlanning : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "TaxAdjustments");

            migrationBuilder.DropTable(
                name: "TaxPlanSnapshots");

            migrationBuilder.DropTable(
                name: "TaxTreatments");

            migrationBuilder.DropTable(
                name: "TaxYearPlans");

            // The index covering MemberId is dropped before the column, since the database will
            // not drop a column an index still uses.
            migrationBuilder.DropIndex(
                name: "IX_TaxReturns_HouseholdId_AssessmentYearStart_MemberId",
                table: "TaxReturns");

            migrationBuilder.DropColumn(
                name: "MemberId",
                table: "TaxReturns");

            // Creating this unique index fails if rows share a household and year, differing only
            // by member.
            migrationBuilder.CreateIndex(
                name: "IX_TaxReturns_HouseholdId_AssessmentYearStart",
                table: "TaxReturns",
                columns: new[] { "HouseholdId", "AssessmentYearStart" },
                unique: true);
        }
    }
}
