using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TeldaRex.Application.Identity;

namespace TeldaRex.Infrastructure.Identity;

/// <summary>
/// The registry of accounts known on this device. Not a cross-account store: it records who has
/// signed in on this machine and which one is active.
///
/// This is the only place a sign-in may alter which database opens at startup. It writes one small
/// JSON file under the launcher data root — <b>not</b> the shared <c>AppSetting</c> table, which is
/// per-account and therefore useless for this: a setting saved while Person A is active would open
/// Person A's database no matter whose token the launcher restores next.
/// </summary>
public sealed class AccountRegistry
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _path;
    private readonly Lock _gate = new();
    private State _state;

    public AccountRegistry(string path, string dataRoot)
    {
        _path = path;
        DataRoot = dataRoot;
        _state = Load();
    }

    /// <summary>The launcher data folder everything else hangs off; the anchor for account folders.</summary>
    public string DataRoot { get; }

    public IReadOnlyList<KnownAccount> All
    {
        // This returns a snapshot copied under the lock, most recently used first, so callers
        // never see a list that is being replaced.
        get { lock (_gate) return [.._state.Accounts.OrderByDescending(a => a.LastUsedUtc)]; }
    }

    public KnownAccount? Active
    {
        // An account is active only while it is also signed in. A stale Active key pointing at a
        // signed-out account yields null, and ActiveFolder then falls back to the root.
        get { lock (_gate) return _state.Accounts.FirstOrDefault(a => a.Key == _state.Active && a.SignedIn); }
    }

    /// <summary>
    /// The data folder for an account. The single legacy account keeps the root (its data is already
    /// there); everyone else gets a subfolder under it.
    /// </summary>
    public string FolderFor(KnownAccount account)
        => account.Folder.Length == 0 ? DataRoot : Path.Combine(DataRoot, account.Folder);

    /// <summary>Where the Active account's database lives.</summary>
    public string ActiveFolder
        => Active is { } a ? FolderFor(a) : DataRoot;

    /// <summary>The key an account is stored under (the profile host passes the prefix explicitly).</summary>
    public static string KeyFor(CloudProvider provider, string id)
        => provider.ToString().ToLowerInvariant() + "-" + Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(id)))[..12];

    /// <summary>
    /// Records a successful sign-in and makes it active. Idempotent to call on every sign-in. An
    /// account that is new to this device and is not the first gets its own folder; an existing one
    /// is always signing back into the database it already has.
    /// </summary>
    public KnownAccount Register(AppUser user, CloudProvider provider, DateTimeOffset now)
    {
        lock (_gate)
        {
            // The key is the lowercased provider name plus the first 12 hex chars of SHA-256 of
            // the id. The same user id under two providers therefore gets two different keys.
            var key = KeyFor(provider, user.Id);
            var existing = _state.Accounts.FirstOrDefault(a => a.Key == key);
            // An existing account keeps its folder so it reopens its own database. Only the very
            // first account on the device gets "" (the root); every later new one gets
            // accounts/<key>, as does one whose folder is already on disk when the registry was
            // lost, so it never opens the root's database.
            var folder = existing?.Folder
                ?? (_state.Accounts.Count == 0 && !Directory.Exists(Path.Combine(DataRoot, "accounts", key))
                    ? "" : Path.Combine("accounts", key));

            var account = new KnownAccount(
                key, provider, user.Id, user.DisplayName, user.Email,
                folder, SignedIn: true, LastUsedUtc: now);

            _state = _state with
            {
                Active = key,
                Accounts = [.. _state.Accounts.Where(a => a.Key != key), account],
            };
            // Save runs inside the lock so two sign-ins cannot interleave their file writes.
            Save();
            return account;
        }
    }

    /// <summary>Makes an already-signed-in account active and stamps its last-used time.</summary>
    public void SetActive(string key, DateTimeOffset now)
    {
        lock (_gate)
        {
            // Only signed-in accounts can become active, which keeps Active consistent with the
            // rule the Active getter applies.
            if (!_state.Accounts.Any(a => a.Key == key && a.SignedIn))
                throw new InvalidOperationException("That account is not signed in on this device.");

            _state = _state with
            {
                Active = key,
                Accounts = [.. _state.Accounts.Select(a => a.Key == key ? a with { LastUsedUtc = now } : a)],
            };
            Save();
        }
    }

    /// <summary>Forgets a sign-in: the account row stays, but it is signed out and no longer active.</summary>
    public void MarkSignedOut(string key)
    {
        lock (_gate)
        {
            // Active is cleared only when the signed-out account was the active one. The row and
            // its folder stay, so signing back in reuses the same database.
            _state = _state with
            {
                Active = _state.Active == key ? null : _state.Active,
                Accounts = [.. _state.Accounts.Select(a => a.Key == key ? a with { SignedIn = false } : a)],
            };
            Save();
        }
    }

    private State Load()
    {
        try
        {
            // Accounts may be missing from the JSON. It is normalised to empty so the rest of the
            // class can assume it is never null.
            if (File.Exists(_path)
                && JsonSerializer.Deserialize<State>(File.ReadAllText(_path), Json) is { } loaded)
                return loaded with { Accounts = loaded.Accounts ?? [] };
        }
        catch (Exception)
        {
            // A corrupt registry must not block sign-in; starting empty just asks the user to
            // sign in again, which rebuilds it.
        }
        return new State(null, []);
    }

    /// <summary>Write to a temp file and swap it in, so a crash never leaves half a registry behind.</summary>
    private void Save()
    {
        // The folder is created first because the registry may be written before the data root
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_state, Json));
        // The rename replaces the target in one step, so readers see either the old or the new
        // file. A crash can leave only a stray .tmp file behind.
        File.Move(temp, _path, overwrite: true);
    }

    private sealed record State(string? Active, IReadOnlyList<KnownAccount> Accounts);
}
