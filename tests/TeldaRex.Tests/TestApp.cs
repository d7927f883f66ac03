using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Infrastructure.Persistence;

// The program's composition sets process-wide state (AppPlatform.Current, AccountScope, the vault)
// for the data folder it opens, so tests that build it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeldaRex.Tests;

/// <summary>
/// The program's own composition (the host's registrations) over a temp data folder; the database is
/// migrated unless the test runs the start itself. <paramref name="configure"/> comes last, so it
/// replaces what it registers again; <paramref name="settings"/> add to the host's settings.
/// </summary>
public sealed class TestApp : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("teldarex-").FullName;
    public string DbPath => Path.Combine(Folder, "teldarex.db");
    public ServiceProvider Services { get; }
    /// <summary>The settings the composition is built with, for a component test to compose its own container.</summary>
    public IConfiguration Configuration { get; }

    public TestApp(Action<IServiceCollection>? configure = null, bool migrate = true, IDictionary<string, string?>? settings = null)
    {
        var services = new ServiceCollection();
        Configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["data"] = Folder,
            ["PriceApi:Local"] = "http://127.0.0.1:8765/",
        }).AddInMemoryCollection(settings ?? new Dictionary<string, string?>()).Build();
        Program.AddTeldaRex(services, Configuration);
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();
        if (!migrate) return;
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
