// Stand-in for the OS keychain behind ISecretVault (the MAUI head's secure storage): secrets kept in
// a plain JSON file of the data directory.
using System.Text.Json;
using TeldaRex.Application.Common;

namespace TeldaRex.Host;

public sealed class FileSecretVault(string path) : ISecretVault
{
    private readonly Lock _gate = new();

    public Task<string?> GetAsync(string key, CancellationToken ct = default)
    {
        lock (_gate) return Task.FromResult(Read().GetValueOrDefault(key));
    }

    public Task SetAsync(string key, string value, CancellationToken ct = default) => Change(s => s[key] = value);

    public Task RemoveAsync(string key, CancellationToken ct = default) => Change(s => s.Remove(key));

    private Task Change(Action<Dictionary<string, string>> change)
    {
        lock (_gate)
        {
            var secrets = Read();
            change(secrets);
            File.WriteAllText(path, JsonSerializer.Serialize(secrets));
        }
        return Task.CompletedTask;
    }

    private Dictionary<string, string> Read() =>
        File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [] : [];
}
