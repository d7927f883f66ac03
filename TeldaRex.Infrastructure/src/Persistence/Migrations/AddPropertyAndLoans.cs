/*
 * Reverts the schema for properties and loans. Down first removes the two foreign keys on
 * ScheduledTransactions, then drops the property and loan tables, then drops the indexes and the
 * link columns those changes added to existing transaction tables. Each step clears what could
 * block a later one: constraints go before tables, and indexes go before their columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1861 // Avoid constant arrays as arguments

namespace TeldaRex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddPropertyAndLoans : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // These keys are dropped before any table so that dropping Loans and Properties later
            // is not blocked by ScheduledTransactions rows that still reference them.
            migrationBuilder.DropForeignKey(
                name: "FK_ScheduledTransactions_Loans_LoanId",
                table: "ScheduledTransactions");

            migrationBuilder.DropForeignKey(
                name: "FK_ScheduledTransactions_Properties_PropertyId",
                table: "ScheduledTransactions");

            // Tables are dropped one at a time in the listed order, with Loans, PaymentPlans and
            // Properties last, so that any table still referenced by another is removed after the
            // tables that reference it.
            migrationBuilder.DropTable(
                name: "Attachments");

            migrationBuilder.DropTable(
                name: "FundingLines");

            migrationBuilder.DropTable(
                name: "LoanEvents");

            migrationBuilder.DropTable(
                name: "LoanOffers");

            migrationBuilder.DropTable(
                name: "LoanTerms");

            migrationBuilder.DropTable(
                name: "PropertyCostLines");

            migrationBuilder.DropTable(
                name: "BuilderDemands");

            migrationBuilder.DropTable(
                name: "Loans");

            migrationBuilder.DropTable(
                name: "PlanMilestones");

            migrationBuilder.DropTable(
                name: "PaymentPlans");

            migrationBuilder.DropTable(
                name: "Properties");

            // Each index is dropped before its column, because many providers, SQL Server among
            // them, refuse to drop a column that an index still covers.
            migrationBuilder.DropIndex(
                name: "IX_Transactions_LoanEventId",
                table: "Transactions");

            migrationBuilder.DropIndex(
                name: "IX_ScheduledTransactions_LoanId",
                table: "ScheduledTransactions");

            migrationBuilder.DropIndex(
                name: "IX_ScheduledTransactions_PropertyId",
                table: "ScheduledTransactions");

            migrationBuilder.DropColumn(
                name: "LoanEventId",
                table: "Transactions");

            // FundingLineId here and on ManualAssetTransactions has no index dropped in this
            // method, so only the column is removed.
            migrationBuilder.DropColumn(
                name: "FundingLineId",
                table: "SecurityTransactions");

            migrationBuilder.DropColumn(
                name: "LoanId",
                table: "ScheduledTransactions");

            migrationBuilder.DropColumn(
                name: "PropertyId",
                table: "ScheduledTransactions");

            migrationBuilder.DropColumn(
                name: "FundingLineId",
                table: "ManualAssetTransactions");
        }
    }
}
