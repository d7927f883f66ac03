/*
 * Reverts the stock grant migration by dropping its two tables, vests before grants.
 */
namespace TeldaRex.Infrastructure.Persistence.Migrations;

using Microsoft.EntityFrameworkCore.Migrations;

public partial class AddStockGrants : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // A null schema argument drops the table from the default schema.
        migrationBuilder.DropTable("GrantVests", (string?)null);
        migrationBuilder.DropTable("StockGrants", (string?)null);
    }
}
