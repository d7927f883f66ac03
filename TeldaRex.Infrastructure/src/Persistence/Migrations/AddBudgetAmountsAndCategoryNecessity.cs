using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TeldaRex.Infrastructure.Persistence.Migrations;

public partial class AddBudgetAmountsAndCategoryNecessity : Migration
{
}
