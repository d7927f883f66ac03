// Stand-in for TeldaRex.App's MauiProgram.CreateMauiApp (called from AppDelegate, missing in TeldaRex.App): the one
// composition root, serving TeldaRex.UI's Routes in interactive server mode instead of a BlazorWebView.
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.AspNetCore.StaticFiles;
using TeldaRex.App.Components;
using TeldaRex.App.Services;
using TeldaRex.Application;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Assistant;
using TeldaRex.Application.Categorization;
using TeldaRex.Application.Common;
using TeldaRex.Application.Documents;
using TeldaRex.Application.Identity;
using TeldaRex.Application.Insurance;
using TeldaRex.Application.Notifications;
using TeldaRex.Application.Pricing;
using TeldaRex.Application.Sync;
using TeldaRex.Host;
using TeldaRex.Infrastructure;
using TeldaRex.Infrastructure.Identity;
using TeldaRex.Infrastructure.Ingestion.Ai;
using TeldaRex.Infrastructure.Llm;
using TeldaRex.Infrastructure.Sync;

var builder = WebApplication.CreateBuilder(args);
// Serves blazor.web.js and TeldaRex.UI's wwwroot from the build output in any environment.
builder.WebHost.UseStaticWebAssets();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
Program.AddTeldaRex(builder.Services, builder.Configuration);

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
// HostPlatform.OpenFileAsync hands a file to the browser through this address.
app.MapGet("/files/{token}/{name}", (string token, string name, HostPlatform platform) =>
    platform.Opened(token) is { } path
        ? Results.File(path, new FileExtensionContentTypeProvider().TryGetContentType(name, out var type) ? type : "application/octet-stream")
        : Results.NotFound());
app.MapRazorComponents<TeldaRex.Host.Components.App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(Routes).Assembly);
app.Run();

public partial class Program
{
    /// <summary>`--data &lt;dir&gt;`, else TELDAREX_DATA, else a folder teldarex-data in the working directory.</summary>
    public static string DataDirectory(IConfiguration config) =>
        Path.GetFullPath(config["data"] ?? config["TELDAREX_DATA"] ?? "teldarex-data");

    /// <summary>What MauiProgram would register: the back end, TeldaRex.UI's services and the platform pieces.</summary>
    public static void AddTeldaRex(IServiceCollection services, IConfiguration config)
    {
        var data = DataDirectory(config);
        Directory.CreateDirectory(data);
        var platform = new HostPlatform(data);
        AppPlatform.Current = platform;
        var vault = new FileSecretVault(Path.Combine(data, "secrets.json"));
        AiSettingsService.Vault = vault;
        var accounts = new AccountRegistry(Path.Combine(data, "accounts.json"), data);
        // A second account's folder (accounts/<key>) is made on the first start that opens it.
        Directory.CreateDirectory(accounts.ActiveFolder);
        AccountScope.Open(accounts.ActiveFolder);
        var dbPath = Path.Combine(accounts.ActiveFolder, "teldarex.db");

        services.AddLogging(l => l.AddProvider(new FileLoggerProvider(Path.Combine(data, "teldarex.log"))));
        services.AddSingleton(platform);
        services.AddSingleton<IAppPlatform>(platform);
        services.AddSingleton<ISecretVault>(vault);
        services.AddScoped<CircuitHandler, CircuitJs>();

        // TeldaRex.UI's replacements for AddTeldaRexApplication's TryAdd defaults go in first.
        services.AddSingleton<ReminderScheduler>();
        services.AddSingleton<IReminderReplanSignal>(sp => sp.GetRequiredService<ReminderScheduler>());
        services.AddSingleton<ReminderSettingsStore>();
        services.AddSingleton<IReminderSettingsProvider>(sp => sp.GetRequiredService<ReminderSettingsStore>());

        services.AddTeldaRexApplication();
        services.AddTeldaRexInfrastructure(dbPath, AiSettingsService.Load());
        services.AddDatabaseMaintenance(dbPath);
        services.AddCloudSync(dbPath);
        // With CloudDrive:Address set, OneDriveSyncStore reaches the drive stand-in and sign-in gives tokens.
        var drive = config["CloudDrive:Address"] is { Length: > 0 } address ? new Uri(address) : null;
        if (drive is not null) services.AddHttpClient<OneDriveSyncStore>().AddHttpMessageHandler(() => new CloudDriveHandler(drive));
        services.AddSingleton<ICloudIdentityProvider>(new LocalIdentityProvider(
            LocalIdentityProvider.Users(config.GetSection("LocalUser")), Path.Combine(data, "local-sign-in.json"), drive is not null));
        services.AddCloudIdentity(
            new MicrosoftAuthOptions { ClientId = "REPLACE_WITH_AZURE_CLIENT_ID", TokenCachePath = Path.Combine(data, "msal-cache.bin") },
            null, accounts, Path.Combine(data, "provider.txt"));

        var prefs = new AppPreferences();
        var endpoint = new PriceApiEndpointProvider(prefs, new PriceApiAddresses(
            new Uri(config["PriceApi:Local"] ?? throw new InvalidOperationException("PriceApi:Local is not set.")),
            config["PriceApi:Production"] ?? "", config["PriceApi:PreProduction"] ?? ""));
        services.AddSingleton(prefs);
        services.AddSingleton<IPriceApiEndpoint>(endpoint);
        services.AddPriceClient(endpoint.BaseAddress);

        // TeldaRex.Application's pieces that nothing registers.
        services.AddSingleton(new PolicyDocumentLocation(Path.Combine(accounts.ActiveFolder, "policies")));
        services.AddSingleton(new DocumentLocation(Path.Combine(accounts.ActiveFolder, "documents")));
        services.AddSingleton<IStatementSecretStore, VaultStatementSecretStore>();

        // Per-device state: one per process, as in the app (this host serves one user).
        services.AddSingleton<AppSession>();
        services.AddSingleton<AuthState>();
        services.AddSingleton<CloudSyncScheduler>();
        services.AddSingleton<ISyncSignal>(sp => sp.GetRequiredService<CloudSyncScheduler>());
        services.AddSingleton<ISyncStatePreferences, MauiSyncStatePreferences>();
        services.AddSingleton<AccountSwitcher>();
        services.AddSingleton<Toasts>();
        services.AddSingleton<RefreshBus>();
        services.AddSingleton<PendingNavigation>();
        services.AddSingleton<AiSettingsService>();
        services.AddSingleton<SbiForexDailyRefresh>();
        // The embedding model is also the categorisation model; the statement model stays absent.
        var embedder = new MiniLmEmbedder();
        services.AddSingleton<ITextEmbedder>(embedder);
        services.AddSingleton(new OnDeviceModels(new AbsentOnDeviceModel(), embedder));
        services.AddSingleton<ModelProvisioner>();
        services.AddHttpClient<HuggingFaceModelDownloader>();
        services.AddSingleton<ILocalLanguageModel, LlamaLocalModel>();
        services.AddSingleton<AssistantModelStore>();
        services.AddSingleton<IAssistantModelFiles>(sp => sp.GetRequiredService<AssistantModelStore>());
        services.AddSingleton<LocalAssistantModel>();

        // Scoped: one per page (circuit), as one per WebView: the page's own UI state, and what holds
        // the DbContext.
        services.AddScoped<AddFlow>();
        services.AddScoped<AssistantFlow>();
        services.AddScoped<PersonView>();
        services.AddScoped<ImportHandoff>();
        services.AddScoped<InsuranceHandoff>();
        services.AddScoped<StartupBootstrapper>();
        services.AddScoped<SessionStartup>();
    }
}
