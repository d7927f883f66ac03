using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TeldaRex.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Changes no table: its id tells StartupBootstrapper, on the start that applies it, to rebuild
    /// the entry accounts' balances (EntryBalances.RebuildAllAsync) in code.
    /// </summary>
    public partial class RebuildLoanBalances : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }
    }
}
