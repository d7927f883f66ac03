using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TeldaRex.Infrastructure.Persistence.Migrations;

[DbContext(typeof(TeldaRexDbContext))]
[Migration("20261107093625_AddSubscriptionOverrides")]
public partial class AddSubscriptionOverrides : Migration
{
}
