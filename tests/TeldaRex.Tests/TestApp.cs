using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application;
using TeldaRex.Application.Ingestion;
using TeldaRex.Infrastructure;
using TeldaRex.Infrastructure.Persistence;

namespace TeldaRex.Tests;

/// <summary>The program's own service registrations over a migrated SQLite file in a temp folder.</summary>
public sealed class TestApp : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("teldarex-").FullName;
    public string DbPath => Path.Combine(Folder, "teldarex.db");
    public ServiceProvider Services { get; }

    public TestApp(Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection();
        configure?.Invoke(services);
        services.AddTeldaRexApplication();
        services.AddTeldaRexInfrastructure(DbPath, new AiOptions());
        Services = services.BuildServiceProvider();
        using var scope = Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<TeldaRexDbContext>().Database.Migrate();
    }

    public T Get<T>(IServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    public void Dispose()
    {
        Services.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, recursive: true);
    }
}
