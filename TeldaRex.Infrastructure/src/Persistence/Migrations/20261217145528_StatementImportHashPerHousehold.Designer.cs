using TeldaRex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TeldaRex.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(TeldaRexDbContext))]
    [Migration("20261217145528_StatementImportHashPerHousehold")]
    partial class StatementImportHashPerHousehold
    {
    }
}
