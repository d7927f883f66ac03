/*
 * Down undoes this migration: it removes the ScheduledTransactions foreign key, drops six tables,
 * then removes the InsurancePolicyId index and column.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using TeldaRex.Infrastructure.Persistence;

#nullable disable

namespace TeldaRex.Infrastructure.Persistence.Migrations
{
    public partial class AddInsurance : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint points at InsurancePolicies, so it must be removed before that table
            // is dropped further down, or the drop would be rejected.
            migrationBuilder.DropForeignKey(
                name: "FK_ScheduledTransactions_InsurancePolicies_InsurancePolicyId",
                table: "ScheduledTransactions");

            migrationBuilder.DropTable(
                name: "Notifications");

            migrationBuilder.DropTable(
                name: "PolicyChatMessages");

            migrationBuilder.DropTable(
                name: "PolicyDocumentChunks");

            migrationBuilder.DropTable(
                name: "PolicyDocumentPages");

            migrationBuilder.DropTable(
                name: "PolicyDocuments");

            migrationBuilder.DropTable(
                name: "InsurancePolicies");

            // The index covers InsurancePolicyId, so it is removed before the column itself.
            migrationBuilder.DropIndex(
                name: "IX_ScheduledTransactions_InsurancePolicyId",
                table: "ScheduledTransactions");

            // Scheduled transactions keep their other data; only the policy link goes.
            migrationBuilder.DropColumn(
                name: "InsurancePolicyId",
                table: "ScheduledTransactions");
        }
    }
}
