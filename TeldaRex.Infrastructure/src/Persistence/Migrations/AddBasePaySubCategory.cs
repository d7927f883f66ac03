/*
 * Entity Framework Core migration whose Up runs one raw SQL insert that adds a child "Base Pay"
 * income category beneath matching "Salary" categories, while Down makes no change.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TeldaRex.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(TeldaRexDbContext))]
    [Migration("20261109081723_AddBasePaySubCategory")]
    public partial class AddBasePaySubCategory : Migration
    {
        /// <summary>
        /// Each child Id is the parent Id with its 15th character replaced by '8', so a parent Id
        /// always maps to the same child Id. The Id check skips a child whose Id already exists,
        /// and the name check skips any household already holding a "Base Pay" row, even a deleted
        /// one.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Seed a "Base Pay" sub-category under each household's top-level "Salary" (Income) category.
            // Only seeds where one isn't already there.
            migrationBuilder.Sql("INSERT INTO Categories (Id, HouseholdId, Name, IconKey, Kind, Necessity, ParentId, CreatedUtc, ModifiedUtc, DeletedUtc, Version)\r\n" +
                "SELECT substr(s.Id, 1, 14) || '8' || substr(s.Id, 16), s.HouseholdId, 'Base Pay', NULL, 'Income', NULL, s.Id,\r\n" +
                "       strftime('%Y-%m-%d %H:%M:%f', 'now') || '+00:00', strftime('%Y-%m-%d %H:%M:%f', 'now') || '+00:00', NULL, 1\r\n" +
                "FROM Categories s\r\n" +
                "WHERE s.Name = 'Salary' COLLATE NOCASE AND s.ParentId IS NULL AND s.Kind = 'Income' AND s.DeletedUtc IS NULL\r\n" +
                "  AND NOT EXISTS (SELECT 1 FROM Categories c WHERE c.HouseholdId = s.HouseholdId AND c.Name = 'Base Pay' COLLATE NOCASE)\r\n" +
                "  AND NOT EXISTS (SELECT 1 FROM Categories c WHERE c.Id = substr(s.Id, 1, 14) || '8' || substr(s.Id, 16));");
        }

        /// <summary>
        /// Rolling back this migration leaves the seeded rows in place.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
