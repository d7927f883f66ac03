/*
 * Entity Framework Core migration whose upgrade step sets CurrentBalance to NULL on each entry
 * that has an earlier-dated entry in the same account. Other rows keep their balances. The
 * downgrade step does nothing.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TeldaRex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TeldaRexDbContext))]
    [Migration("20261109133934_RebuildEntryBalances")]
    public partial class RebuildEntryBalances : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only earlier rows whose OccurredAt text matches the ____-__-__ prefix pattern count,
            // and ordering uses the < comparison. For example, in an account with two entries, the
            // earlier-dated one keeps its balance and the other is cleared. Entries that tie for
            // the earliest OccurredAt all keep theirs.
            migrationBuilder.Sql(@"
UPDATE ""Entries""
SET ""CurrentBalance"" = NULL
WHERE ""CurrentBalance"" IS NOT NULL
  AND EXISTS (
    SELECT 1
    FROM ""Entries"" later
    WHERE later.""AccountId"" = ""Entries"".""AccountId""
      AND later.""OccurredAt"" != ""Entries"".""OccurredAt""
      AND later.""OccurredAt"" LIKE '____-__-__%'
      AND later.""OccurredAt"" < ""Entries"".""OccurredAt""
  );
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
