using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace TeldaRex.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
public partial class AddPropertyAndLoans : Migration
{
}
