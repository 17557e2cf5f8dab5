/*
 * Persists user records as camel-cased, indented JSON in users.json under the settings folder,
 * with the whole list in one file. Each operation reads the full file under an instance lock,
 * searches or changes the list, and for writes saves it back, so the lock spans the whole
 * read-modify-write. Records returned by the find methods are freshly deserialized from disk on
 * every call. Changing one has no effect on the file until it is passed to UpdateAsync.
 */
using System.Text.Json;
using ManagedCommon;

namespace Solmeto.Services.Auth.Local;

/// <summary>
/// Internal user record. Not exposed outside the Local auth stub.
/// </summary>
internal sealed class LocalUserRecord
{
    public string UserId { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public string PasswordHash { get; set; } = string.Empty;

    public string DisplayName { get; set; } = null!;

    public DateTimeOffset CreatedAt { get; set; }

    public string Tier { get; set; } = "Free";

    /// <summary>
    /// Consecutive failed logins since the last successful one.
    /// </summary>
    public int FailedLoginAttempts { get; set; }

    /// <summary>
    /// Null or a past time means not locked; LocalAuthService compares it with the current UTC
    /// time.
    /// </summary>
    public DateTimeOffset? LockoutUntil { get; set; }
}

/// <summary>
/// JSON-file-backed user store used by <see cref="LocalAuthService"/>.
/// </summary>
internal sealed class LocalUserStore
{
    private static readonly string StorePath = Path.Combine(Constants.SolmetoSettingsPath(), "users.json");
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
    /// <summary>
    /// Serializes operations on this instance only; other instances or processes using the same
    /// file are not covered by it.
    /// </summary>
    private readonly System.Threading.Lock _lock = new();

    private sealed class UserStoreData
    {
        public List<LocalUserRecord> Users { get; set; } = new();
    }

    public Task AddAsync(LocalUserRecord record, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        using (_lock.EnterScope())
        {
            // Loading for write makes an unreadable file throw instead of being overwritten by a
            // store holding only the new record.
            var data = Load(forWrite: true);
            // No duplicate check is made here; LocalAuthService looks the email up before adding.
            data.Users.Add(record);
            Save(data);
        }

        return Task.CompletedTask;
    }

    public Task<LocalUserRecord?> FindByEmailAsync(string email, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        using (_lock.EnterScope())
        {
            var data = Load();
            // Case-insensitive matching pairs with the lowercased stored email, so any casing of
            // an address finds the record.
            var found = data.Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
            return Task.FromResult(found);
        }
    }

    public Task<LocalUserRecord?> FindByIdAsync(string userId, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        using (_lock.EnterScope())
        {
            var data = Load();
            // Ids are compared with exact, case-sensitive string equality.
            var found = data.Users.FirstOrDefault(u => u.UserId == userId);
            return Task.FromResult(found);
        }
    }

    public Task UpdateAsync(LocalUserRecord record, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        using (_lock.EnterScope())
        {
            var data = Load(forWrite: true);
            var index = data.Users.FindIndex(u => u.UserId == record.UserId);
            // An id not in the list changes nothing, yet the file is still rewritten with the
            // loaded data.
            if (index >= 0)
            {
                data.Users[index] = record;
            }

            Save(data);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// A missing, empty-JSON-null or unreadable file all yield an empty store, so a corrupt file
    /// behaves as if no users exist; a writer gets the read error instead, so that it does not save
    /// an empty store over the users it could not read.
    /// </summary>
    private static UserStoreData Load(bool forWrite = false)
    {
        if (!File.Exists(StorePath))
        {
            return new UserStoreData();
        }

        try
        {
            var json = File.ReadAllText(StorePath);
            return JsonSerializer.Deserialize<UserStoreData>(json, JsonOptions) ?? new UserStoreData();
        }
        catch (Exception ex)
        {
            Logger.LogError("Failed to load user store", ex);
            if (forWrite)
            {
                throw;
            }

            return new UserStoreData();
        }
    }

    private static void Save(UserStoreData data)
    {
        try
        {
            var directory = Path.GetDirectoryName(StorePath);
            // Creates the settings folder on the first save.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory!);
            }

            var json = JsonSerializer.Serialize(data, JsonOptions);
            File.WriteAllText(StorePath, json);
        }
        catch (Exception ex)
        {
            Logger.LogError("Failed to save user store", ex);
        }
    }
}
