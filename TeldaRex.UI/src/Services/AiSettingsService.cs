using System.Text.Json;
using TeldaRex.Application.Common;
using TeldaRex.Application.Ingestion;
using TeldaRex.Infrastructure.Ingestion.Ai;

namespace TeldaRex.App.Services;

/// <summary>
/// Remembers how the document reader should ask an AI, and points it at the new choice
/// without a restart.
/// </summary>
/// <remarks>
/// The options are serialized whole under one preference so they cannot drift out of
/// step with each other; the API key goes to the secret vault when there is one.
/// </remarks>
public sealed class AiSettingsService
{
    const string Key = "teldarex.ai-options";
    const string ApiKeySecret = "ww.ai.api-key";

    readonly ReconfigurableAiExtractor _extractor;
    readonly ReconfigurableAiCategorizer _categorizer;
    readonly ReconfigurableInsuranceAi _insuranceAi;
    readonly ReconfigurablePaymentPlanAi _planAi;
    readonly ReconfigurableAssistantModel _assistant;

    public AiSettingsService( ReconfigurableAiExtractor extractor, ReconfigurableAiCategorizer categorizer,
        ReconfigurableInsuranceAi insuranceAi, ReconfigurablePaymentPlanAi planAi,
        ReconfigurableAssistantModel assistant )
    {
        _extractor = extractor;
        _categorizer = categorizer;
        _insuranceAi = insuranceAi;
        _planAi = planAi;
        _assistant = assistant;
    }

    /// <summary>Where the AI key lives; <see langword="null"/> leaves it in the preference store.</summary>
    public static ISecretVault? Vault { get; set; }

    public static AiOptions Load()
    {
        string json = PreferenceStore.Get<string>( Key, "" );
        if ( string.IsNullOrWhiteSpace( json ) )
        {
            // With nothing saved, document reading defaults to local, except under the test
            // harness where it is off.
            return new AiOptions { Mode = E2eHarness.IsActive ? AiExtractionMode.Off : AiExtractionMode.LocalServer };
        }

        AiOptions options;
        try
        {
            // Valid JSON for null gives default options rather than the unreadable-settings
            // fallback.
            options = JsonSerializer.Deserialize<AiOptions>( json ) ?? new AiOptions();
        }
        catch
        {
            // Unreadable settings turn AI off rather than guess at a mode or key.
            return new AiOptions { Mode = AiExtractionMode.Off };
        }

        if ( Vault is not { } vault )
        {
            return options;
        }

        // A key still stored in the options moves into the vault and out of the preference.
        if ( !string.IsNullOrEmpty( options.ApiKey ) )
        {
            // The preference keeps the key until the vault accepts it, so a refusal loses nothing.
            if ( TrySetSecret( vault, options.ApiKey ) )
            {
                PreferenceStore.Set( Key, JsonSerializer.Serialize( options with { ApiKey = null } ) );
            }

            // Returns the key just read, so this call needs no vault read.
            return options;
        }

        // An empty vault entry leaves whatever the stored options hold.
        string secret = Sync( () => vault.GetAsync( ApiKeySecret ) );
        return string.IsNullOrEmpty( secret ) ? options : options with { ApiKey = secret };
    }

    /// <summary>Stores or removes the key; a refusal is reported rather than thrown.</summary>
    static bool TrySetSecret( ISecretVault vault, string value )
    {
        try
        {
            // An empty key removes the vault entry, so clearing the key in settings clears the
            // vault too.
            if ( string.IsNullOrEmpty( value ) )
            {
                Sync( async () =>
                {
                    await vault.RemoveAsync( ApiKeySecret );
                    return "";
                } );
            }
            else
            {
                Sync( async () =>
                {
                    await vault.SetAsync( ApiKeySecret, value );
                    return "";
                } );
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Blocks on the vault's asynchronous calls, run on the thread pool so no synchronization context is captured.</summary>
    static string Sync( Func<Task<string>> call ) =>
        Task.Run( call ).GetAwaiter().GetResult();

    /// <summary>
    /// Reads the store on every access, and may move a stored key into the vault on the way.
    /// </summary>
    public AiOptions Current => Load();

    public void Save( AiOptions options )
    {
        // A vault that refuses the key leaves it in the stored options rather than failing the save.
        AiOptions stored = Vault is { } vault && TrySetSecret( vault, options.ApiKey )
            ? options with { ApiKey = null }
            : options;
        PreferenceStore.Set( Key, JsonSerializer.Serialize( stored ) );
        // The extractors get the full options with the key, whichever copy was stored.
        _extractor.Reconfigure( options );
        _categorizer.Reconfigure( options );
        _insuranceAi.Reconfigure( options );
        _planAi.Reconfigure( options );
        _assistant.Reconfigure( options );
    }
}
