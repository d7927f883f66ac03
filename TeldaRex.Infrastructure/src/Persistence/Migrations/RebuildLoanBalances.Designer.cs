using TeldaRex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace TeldaRex.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(TeldaRexDbContext))]
    [Migration("20261110035523_RebuildLoanBalances")]
    public partial class RebuildLoanBalances : Migration
    {
    }
}
