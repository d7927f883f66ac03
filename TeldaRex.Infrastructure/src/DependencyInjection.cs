using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using TeldaRex.Application.Assistant;
using TeldaRex.Application.Categorization;
using TeldaRex.Application.Common;
using TeldaRex.Application.Insurance;
using TeldaRex.Application.Ingestion;
using TeldaRex.Application.Ingestion.Plans;
using TeldaRex.Application.Ingestion.Equity;
using TeldaRex.Application.Maintenance;
using TeldaRex.Application.Pricing;
using TeldaRex.Application.Sync;
using TeldaRex.Infrastructure.Persistence;
using TeldaRex.Application.Identity;
using TeldaRex.Infrastructure.Identity;
using TeldaRex.Infrastructure.Ingestion.Ai;
using TeldaRex.Infrastructure.Ingestion.Detection;
using TeldaRex.Infrastructure.Ingestion.Parsers;
using TeldaRex.Infrastructure.Ingestion.Parsers.Equity;
using TeldaRex.Infrastructure.Ingestion.Pdf;
using TeldaRex.Application.TaxReturns;
using TeldaRex.Infrastructure.Ingestion.Unlock;
using TeldaRex.Infrastructure.Persistence.Interceptors;
using TeldaRex.Infrastructure.Maintenance;
using TeldaRex.Infrastructure.Sync;
using TeldaRex.Infrastructure.TaxReturns;
using TeldaRex.Infrastructure.Pricing;

namespace TeldaRex.Infrastructure;

public static class DependencyInjection
{
    /// <summary>
    /// Registers the SQLite database context, the statement ingestion pipeline and the AI wrappers.
    /// The AI wrappers are singletons built from the shared <see cref="AiOptions"/>.
    /// </summary>
    public static IServiceCollection AddTeldaRexInfrastructure(
        this IServiceCollection services, string dbPath, AiOptions aiOptions)
    {
        // Plain Add, unlike the TryAdd in AddDatabaseMaintenance, so calling both registers two
        // TimeProviders; a single resolve gets the last one.
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton(aiOptions);

        services.AddSingleton<AuditSaveChangesInterceptor>();
        services.AddSingleton<SyncSignalCommandInterceptor>();
        // Interceptors are singletons resolved from the root provider when options are built, so
        // they must not hold per-scope state.
        services.AddDbContext<TeldaRexDbContext>((sp, options) =>
            options.UseSqlite($"Data Source={dbPath}")
                   .AddInterceptors(
                       sp.GetRequiredService<AuditSaveChangesInterceptor>(),
                       sp.GetRequiredService<SyncSignalCommandInterceptor>()),
            ServiceLifetime.Scoped, ServiceLifetime.Scoped);
        // The interface resolves to the same scoped context instance, so changes made through
        // either share one unit of work.
        services.AddScoped<ITeldaRexDbContext>(sp => sp.GetRequiredService<TeldaRexDbContext>());

        services.AddSingleton<IPdfTextExtractor, PdfPigTextExtractor>();
        services.AddScoped<IStatementFormatDetector, StatementFormatDetector>();
        services.AddSingleton<IPdfUnlockService, PdfPigUnlockService>();
        services.AddSingleton<IPasswordCandidateGenerator, PasswordCandidateGenerator>();
        services.AddScoped<ITaxReturnParser, ItrJsonParser>();

        // Every parser is registered under one interface; consumers taking
        // IEnumerable<IStatementParser> receive them in this order.
        services.AddScoped<IStatementParser, IciciBankStatementParser>();
        services.AddScoped<IStatementParser, IciciCardStatementParser>();
        services.AddScoped<IStatementParser, HdfcBankStatementParser>();
        services.AddScoped<IStatementParser, HdfcCardStatementParser>();
        services.AddScoped<IStatementParser, AxisBankStatementParser>();
        services.AddScoped<IStatementParser, AxisCardStatementParser>();
        services.AddScoped<IStatementParser, SbiCardStatementParser>();

        services.AddScoped<IEquityStatementParser, IciciSecuritiesParser>();
        services.AddScoped<IEquityStatementParser, VestedParser>();
        services.AddScoped<IEquityStatementParser, InteractiveBrokersParser>();
        services.AddScoped<IEquityStatementParser, MorganStanleyParser>();
        services.AddScoped<IEquityStatementParser, FidelityStockPlanParser>();

        // The AI wrappers are singletons; each resolves its optional local backend from the
        // container and is exposed both as itself and through its application interface.
        services.AddSingleton(sp => new ReconfigurableAiExtractor(aiOptions, sp.GetService<ILocalEmbeddedExtractorFactory>()));
        // The interface forwards to the concrete singleton, so code reconfiguring the concrete
        // type changes what interface consumers see.
        services.AddSingleton<IAiExtractor>(sp => sp.GetRequiredService<ReconfigurableAiExtractor>());

        services.AddSingleton(sp => new ReconfigurablePaymentPlanAi(aiOptions, sp.GetService<ILocalEmbeddedPaymentPlanAiFactory>()));
        services.AddSingleton<IPaymentPlanAi>(sp => sp.GetRequiredService<ReconfigurablePaymentPlanAi>());
        services.AddSingleton(sp => new ReconfigurableInsuranceAi(aiOptions, sp.GetService<ILocalEmbeddedInsuranceAiFactory>()));
        services.AddSingleton<IInsuranceAi>(sp => sp.GetRequiredService<ReconfigurableInsuranceAi>());
        services.AddSingleton(sp => new ReconfigurableAiCategorizer(aiOptions, sp.GetService<ITextEmbedder>()));
        services.AddSingleton<IAiCategorizer>(sp => sp.GetRequiredService<ReconfigurableAiCategorizer>());
        services.AddSingleton(sp => new ReconfigurableAssistantModel(aiOptions, sp.GetService<LocalAssistantModel>()));
        services.AddSingleton<IAssistantModel>(sp => sp.GetRequiredService<ReconfigurableAssistantModel>());

        return services;
    }

    /// <summary>
    /// Database maintenance: registers the local SQLite store's path and its backup directory
    /// (by default a "backups" folder beside the database), alongside the
    /// <see cref="SqliteDatabaseMaintenanceService"/> serving <see cref="IDatabaseMaintenanceService"/>.
    /// </summary>
    public static IServiceCollection AddDatabaseMaintenance(this IServiceCollection services, string dbPath,
        string? backupDirectory = null)
    {
        // With a bare file name GetDirectoryName returns an empty string, so backups go to a
        // "backups" folder in the working directory; only a null result falls back to ".".
        backupDirectory ??= Path.Combine(Path.GetDirectoryName(dbPath) ?? ".", "backups");

        // TryAdd keeps any TimeProvider or locations already registered, so calling this after
        // AddTeldaRexInfrastructure or repeatedly from AddCloudSync adds no duplicates and the
        // first dbPath wins.
        services.TryAddSingleton(TimeProvider.System);
        services.TryAddSingleton(new LocalDatabaseLocation(dbPath));
        services.TryAddSingleton(new DatabaseBackupLocation(backupDirectory));
        services.TryAddSingleton<IDatabaseMaintenanceService, SqliteDatabaseMaintenanceService>();
        return services;
    }

    /// <summary>
    /// Cloud sync: the local database snapshot, the OneDrive (<see cref="OneDriveSyncStore"/>) and
    /// Google Drive (<see cref="GoogleDriveSyncStore"/>) stores behind the
    /// <see cref="ProviderCloudSyncStore"/> router, the sync service and the backup service.
    /// </summary>
    public static IServiceCollection AddCloudSync(this IServiceCollection services, string dbPath)
    {
        // Sync reuses the maintenance registrations with their default backup directory; a custom
        // directory must be registered through AddDatabaseMaintenance before this call to take
        // effect.
        AddDatabaseMaintenance(services, dbPath);
        services.AddSingleton<ILocalDatabaseSnapshot, SqliteDatabaseSnapshot>();
        services.AddHttpClient<OneDriveSyncStore>();
        services.AddHttpClient<GoogleDriveSyncStore>();
        services.AddSingleton<ICloudSyncStore, ProviderCloudSyncStore>();
        services.AddSingleton<ICloudSyncService, CloudSyncService>();
        services.AddSingleton<IBackupService, BackupService>();
        return services;
    }

    /// <summary>
    /// Cloud identity: Microsoft always registers; Google when <paramref name="google"/> is present.
    /// Both are served through the <see cref="CloudIdentityRouter"/>.
    /// </summary>
    public static IServiceCollection AddCloudIdentity(this IServiceCollection services, MicrosoftAuthOptions microsoft, GoogleAuthOptions? google,
        AccountRegistry accounts, string? legacyProviderStatePath)
    {
        services.AddSingleton(accounts);
        services.AddSingleton(microsoft);
        // ProtectedTokenFile is built even if no ISecretVault is registered, receiving null in
        // that case.
        services.AddSingleton(sp => new ProtectedTokenFile(sp.GetService<ISecretVault>()));
        services.AddSingleton<ICloudIdentityProvider, MicrosoftIdentityService>();
        // Without Google options only the Microsoft provider is in the list handed to the router.
        if (google is not null)
        {
            services.AddSingleton(google);
            // TryAdd lets a host supply its own browser flow before this call.
            services.TryAddSingleton<IOAuthBrowser, LoopbackOAuthBrowser>();
            services.AddHttpClient<GoogleIdentityService>();
            // Forwarding to the typed client keeps a single GoogleIdentityService; since the typed
            // client is transient, this singleton captures one instance and its HttpClient for the
            // app's lifetime.
            services.AddSingleton<ICloudIdentityProvider>(sp => sp.GetRequiredService<GoogleIdentityService>());
        }

        // The router gets providers in registration order, Microsoft first.
        services.AddSingleton<ICloudIdentityService>(sp =>
            new CloudIdentityRouter(sp.GetServices<ICloudIdentityProvider>(), accounts, legacyProviderStatePath));
        return services;
    }

    /// <summary>
    /// The remote price API: a typed <see cref="IPriceClient"/> against <paramref name="baseAddress"/>
    /// with a 10 second timeout, passing through <see cref="PriceApiEndpointHandler"/> and
    /// <see cref="PriceApiCredentialHandler"/>, plus a shared <see cref="PriceMemo"/>. The
    /// <see cref="IMetalRateClient"/> resolves to the same client instance.
    /// </summary>
    public static IServiceCollection AddPriceClient(this IServiceCollection services, Uri baseAddress)
    {
        // Message handlers for a typed client must be transient, because the HTTP client factory
        // builds a new handler chain for each pipeline it creates.
        services.AddTransient<PriceApiEndpointHandler>();
        services.AddTransient<PriceApiCredentialHandler>();
        // Falls back to the system clock when no TimeProvider is registered, so this method works
        // without AddTeldaRexInfrastructure.
        services.AddSingleton(sp => new PriceMemo(sp.GetService<TimeProvider>() ?? TimeProvider.System));
        services.AddHttpClient<IPriceClient, PriceApiClient>(c =>
        {
            c.BaseAddress = baseAddress;
            // Requests longer than 10 seconds are cancelled and throw a TaskCanceledException.
            c.Timeout = TimeSpan.FromSeconds(10);
        })
            .AddHttpMessageHandler<PriceApiEndpointHandler>()
            .AddHttpMessageHandler<PriceApiCredentialHandler>();
        // The cast only succeeds when the registered IPriceClient implements IMetalRateClient;
        // being scoped, it returns the instance resolved for IPriceClient in the same scope, so
        // both interfaces share one typed client.
        services.AddScoped<IMetalRateClient>(sp => (IMetalRateClient)sp.GetRequiredService<IPriceClient>());
        return services;
    }
}
