/*
 * Lets EF Core design-time tools such as migrations build the context without the application
 * host, using a fixed local SQLite file and ignoring args.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace TeldaRex.Infrastructure.Persistence;

public sealed class TeldaRexDbContextFactory : IDesignTimeDbContextFactory<TeldaRexDbContext>
{
    public TeldaRexDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<TeldaRexDbContext>()
            .UseSqlite("Data Source=design-time.db")
            .Options;
        return new TeldaRexDbContext(options);
    }
}
