/*
 * Stores one local login session row and per-branch offline user credentials through the EF Core
 * context. Session tokens go through Protect on save and Unprotect on read; on Windows, a token
 * that cannot be unwrapped makes GetSessionAsync wipe the stored tokens and return an empty
 * session. Provisioned users get an Argon2id hash kept as a JSON payload.
 * ValidateOfflineCredentialsAsync tries Argon2id, then PBKDF2, then a plain SHA-256 hex match, and
 * rewrites any non-Argon2 match as Argon2id. Branch listings group stored users by branch.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Konscious.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using ResturantOperatingSystem.Desktop.Application.Abstractions.Persistence;
using ResturantOperatingSystem.Desktop.Application.Models.Auth;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence;
using ResturantOperatingSystem.Desktop.Infrastructure.Persistence.Entities;

namespace ResturantOperatingSystem.Desktop.Infrastructure.Repositories;

public sealed class LocalSessionStore : ILocalSessionStore
{
    /// <summary>
    /// PBKDF2 settings are used only to verify existing hashes; new hashes are made with Argon2id.
    /// </summary>
    private const int Pbkdf2HashIterations = 100_000;
    /// <summary>
    /// Output length in bytes for both Argon2id and PBKDF2 derivation.
    /// </summary>
    private const int PasswordHashSize = 32;
    private const int PasswordSaltSize = 16;
    /// <summary>
    /// Version written with every Argon2id hash. TryValidateArgon2Password requires at least this
    /// value, while the PBKDF2 check accepts any positive version.
    /// </summary>
    private const int PasswordHashVersionArgon2 = 3;
    private const int Argon2Iterations = 3;
    /// <summary>
    /// 64 * 1024 KB is 65,536 KB. These Argon2 constants also act as fallbacks when a stored
    /// payload's params omit or garble a value.
    /// </summary>
    private const int Argon2MemorySizeKb = 64 * 1024;
    private const int Argon2Parallelism = 2;
    private readonly DesktopDbContext _db;

    public LocalSessionStore(DesktopDbContext db) => _db = db;

    public async Task SaveSessionAsync(LocalSessionSnapshot snapshot, CancellationToken cancellationToken)
    {
        // Reusing the first row keeps the table to a single session; a new row gets Id 1.
        var entity = await _db.LocalSessions.FirstOrDefaultAsync(cancellationToken) ?? new LocalSessionEntity { Id = 1 };
        entity.IsAuthenticated = snapshot.IsAuthenticated;
        entity.UserId = snapshot.UserId;
        entity.UserName = snapshot.UserName;
        entity.BranchId = snapshot.BranchId;
        entity.DeviceId = snapshot.DeviceId;
        // Blank tokens are stored as null, and on Windows non-blank ones as "dpapi:"-prefixed
        // ciphertext.
        entity.AccessToken = Protect(snapshot.AccessToken);
        entity.RefreshToken = Protect(snapshot.RefreshToken);
        entity.AccessTokenExpiresAtUtc = snapshot.AccessTokenExpiresAtUtc;
        entity.LastSuccessfulOnlineLoginUtc = snapshot.LastSuccessfulOnlineLoginUtc;
        entity.PermissionsJson = JsonSerializer.Serialize(snapshot.Permissions);
        entity.RolesJson = JsonSerializer.Serialize(snapshot.Roles);
        // Only a freshly created entity is detached and needs Add; a loaded row is tracked, so its
        // changes save as an update.
        if (_db.Entry(entity).State == EntityState.Detached) _db.LocalSessions.Add(entity);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task<LocalSessionSnapshot> GetSessionAsync(CancellationToken cancellationToken)
    {
        var entity = await _db.LocalSessions.FirstOrDefaultAsync(cancellationToken);
        if (entity is null) return EmptySession();
        try
        {
            var permissions = JsonSerializer.Deserialize<HashSet<string>>(entity.PermissionsJson) ?? [];
            var roles = JsonSerializer.Deserialize<HashSet<string>>(entity.RolesJson) ?? [];
            return new LocalSessionSnapshot(entity.IsAuthenticated, entity.UserId, entity.UserName, entity.BranchId, entity.DeviceId, Unprotect(entity.AccessToken), Unprotect(entity.RefreshToken), entity.AccessTokenExpiresAtUtc, entity.LastSuccessfulOnlineLoginUtc, permissions, roles);
        }
        catch (InvalidOperationException) when (OperatingSystem.IsWindows())
        {
            // Clearing the tokens and saving stops the next read from failing the same way.
            // Identity, device, permission and role fields are left as stored.
            entity.IsAuthenticated = false;
            entity.AccessToken = null;
            entity.RefreshToken = null;
            entity.AccessTokenExpiresAtUtc = null;
            entity.LastSuccessfulOnlineLoginUtc = null;
            await _db.SaveChangesAsync(cancellationToken);
            return EmptySession();
        }
    }

    /// <summary>
    /// Logs out without deleting the row: tokens, expiry and login time are cleared and roles reset
    /// to an empty JSON array, while user, branch, device and PermissionsJson remain. With no row
    /// it does nothing.
    /// </summary>
    public async Task ClearAsync(CancellationToken cancellationToken)
    {
        var entity = await _db.LocalSessions.FirstOrDefaultAsync(cancellationToken);
        if (entity is null) return;
        entity.IsAuthenticated = false;
        entity.AccessToken = null;
        entity.RefreshToken = null;
        entity.AccessTokenExpiresAtUtc = null;
        entity.LastSuccessfulOnlineLoginUtc = null;
        entity.RolesJson = "[]";
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task SaveProvisionedUserAsync(Guid userId, string email, string userName, string password, Guid branchId, string branchName, IReadOnlySet<string> permissions, IReadOnlySet<string> roles, CancellationToken cancellationToken)
    {
        var normalizedEmail = email.Trim().ToLowerInvariant();
        var existing = await _db.LocalUsers.FirstOrDefaultAsync(x => x.Email == normalizedEmail && x.BranchId == branchId, cancellationToken);
        // A fresh random salt is drawn each call, so reprovisioning with the same password still
        // changes the stored hash.
        var payload = HashArgon2id(password);
        if (existing is null)
        {
            // PasswordHash holds the whole JSON payload (algo, params, salt, hash), and
            // PasswordSalt repeats the base64 salt. A blank branch name is stored as null.
            _db.LocalUsers.Add(new LocalUserEntity { Id = Guid.NewGuid(), UserId = userId, BranchId = branchId, Email = normalizedEmail, UserName = userName, BranchName = string.IsNullOrWhiteSpace(branchName) ? null : branchName.Trim(), PasswordHash = JsonSerializer.Serialize(payload), PasswordSalt = payload.Salt, PasswordHashVersion = PasswordHashVersionArgon2, PermissionsJson = JsonSerializer.Serialize(permissions), RolesJson = JsonSerializer.Serialize(roles), ProvisionedAtUtc = DateTimeOffset.UtcNow });
        }
        else
        {
            existing.UserId = userId;
            existing.UserName = userName;
            // A blank incoming branch name keeps the name already stored.
            existing.BranchName = string.IsNullOrWhiteSpace(branchName) ? existing.BranchName : branchName.Trim();
            existing.PasswordHash = JsonSerializer.Serialize(payload);
            existing.PasswordSalt = payload.Salt;
            existing.PasswordHashVersion = PasswordHashVersionArgon2;
            existing.PermissionsJson = JsonSerializer.Serialize(permissions);
            existing.RolesJson = JsonSerializer.Serialize(roles);
            existing.ProvisionedAtUtc = DateTimeOffset.UtcNow;
        }
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task<bool> ValidateOfflineCredentialsAsync(string email, string password, Guid branchId, CancellationToken cancellationToken)
    {
        var normalizedEmail = email.Trim().ToLowerInvariant();
        var entity = await _db.LocalUsers.FirstOrDefaultAsync(x => x.Email == normalizedEmail && x.BranchId == branchId, cancellationToken);
        if (entity is null)
        {
            return false;
        }

        // Argon2id is tried first. The PBKDF2 and SHA-256 checks cover rows holding those formats,
        // and a match on either rewrites the row so later logins take this path.
        if (TryValidateArgon2Password(entity, password))
        {
            return true;
        }

        if (TryValidatePbkdf2Password(entity, password))
        {
            await UpgradeToArgon2Async(entity, password, cancellationToken);
            return true;
        }

        // Compares the uppercase hex SHA-256 of the UTF-8 password ordinally against the stored
        // text.
        if (!string.Equals(entity.PasswordHash, HashLegacy(password), StringComparison.Ordinal))
        {
            return false;
        }

        await UpgradeToArgon2Async(entity, password, cancellationToken);
        return true;
    }

    private async Task UpgradeToArgon2Async(LocalUserEntity existing, string password, CancellationToken cancellationToken)
    {
        // Uses a new salt and the default parameters, and also resets ProvisionedAtUtc.
        var payload = HashArgon2id(password);
        existing.PasswordHash = JsonSerializer.Serialize(payload);
        existing.PasswordSalt = payload.Salt;
        existing.PasswordHashVersion = PasswordHashVersionArgon2;
        existing.ProvisionedAtUtc = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(cancellationToken);
    }

    private static bool TryValidateArgon2Password(LocalUserEntity entity, string password)
    {
        // Rows below version 3 skip straight to the fallback checks.
        if (entity.PasswordHashVersion < PasswordHashVersionArgon2)
        {
            return false;
        }

        if (!TryParseArgon2Payload(entity.PasswordHash, out var payload))
        {
            return false;
        }

        // The payload is non-null here because the parse returned true.
        var salt = Convert.FromBase64String(payload!.Salt);
        var expectedHash = Convert.FromBase64String(payload.Hash);
        // Passing the payload makes derivation use the stored m, t and p, so rows hashed with
        // other parameters still verify.
        var derivedHash = DeriveArgon2id(password, salt, payload);
        // FixedTimeEquals returns false on a length mismatch and otherwise compares without
        // stopping at the first differing byte.
        return CryptographicOperations.FixedTimeEquals(expectedHash, derivedHash);
    }

    private static bool TryValidatePbkdf2Password(LocalUserEntity entity, string password)
    {
        // PBKDF2 rows need a positive version and a salt; anything else falls through to the
        // SHA-256 check.
        if (entity.PasswordHashVersion <= 0 || string.IsNullOrWhiteSpace(entity.PasswordSalt))
        {
            return false;
        }

        // An Argon2 payload that failed its own check, for example on a wrong password, must not
        // be reread here as hex.
        if (TryParseArgon2Payload(entity.PasswordHash, out _))
        {
            return false;
        }

        try
        {
            var salt = Convert.FromBase64String(entity.PasswordSalt);
            // A 64-character SHA-256 hex digest also parses here but will not match the PBKDF2
            // output, so such rows continue to the SHA-256 check. Non-hex text or a bad salt
            // raises FormatException, treated as a mismatch.
            var expectedHash = Convert.FromHexString(entity.PasswordHash);
            var derivedHash = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(password),
                salt,
                Pbkdf2HashIterations,
                HashAlgorithmName.SHA256,
                PasswordHashSize);

            return CryptographicOperations.FixedTimeEquals(expectedHash, derivedHash);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static Argon2PasswordPayload HashArgon2id(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(PasswordSaltSize);
        var hash = DeriveArgon2id(password, salt);
        // With the defaults, the params string is "m=65536,t=3,p=2", which ReadIntParameter parses
        // back during verification.
        return new Argon2PasswordPayload("argon2id", $"m={Argon2MemorySizeKb},t={Argon2Iterations},p={Argon2Parallelism}", Convert.ToBase64String(salt), Convert.ToBase64String(hash));
    }

    private static byte[] DeriveArgon2id(string password, byte[] salt, Argon2PasswordPayload? payload = null)
    {
        // Without a payload the constants are used directly. With one, each property falls back to
        // its constant separately.
        var argon2 = new Argon2id(Encoding.UTF8.GetBytes(password))
        {
            Salt = salt,
            DegreeOfParallelism = payload?.Parallelism ?? Argon2Parallelism,
            Iterations = payload?.Iterations ?? Argon2Iterations,
            MemorySize = payload?.MemorySizeKb ?? Argon2MemorySizeKb
        };

        return argon2.GetBytes(PasswordHashSize);
    }

    private static bool TryParseArgon2Payload(string payloadJson, out Argon2PasswordPayload? payload)
    {
        payload = null;

        // JSON payloads start with '{', so hex or blank hashes return false without a parse
        // attempt.
        if (string.IsNullOrWhiteSpace(payloadJson) || !payloadJson.TrimStart().StartsWith('{'))
        {
            return false;
        }

        try
        {
            // Case-insensitive names accept both "Algo" and "algo". A payload whose algo is not
            // argon2id is rejected.
            var parsed = JsonSerializer.Deserialize<Argon2PasswordPayload>(payloadJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (parsed is null || !string.Equals(parsed.Algo, "argon2id", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            payload = parsed;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public async Task<ProvisionedUserSnapshot?> GetProvisionedUserAsync(string email, Guid branchId, CancellationToken cancellationToken)
    {
        var normalizedEmail = email.Trim().ToLowerInvariant();
        // The query is read-only, so the entity is not tracked.
        var entity = await _db.LocalUsers.AsNoTracking().FirstOrDefaultAsync(x => x.Email == normalizedEmail && x.BranchId == branchId, cancellationToken);
        if (entity is null) return null;
        // A stored JSON "null" deserializes to null and becomes an empty set.
        var permissions = JsonSerializer.Deserialize<HashSet<string>>(entity.PermissionsJson) ?? [];
        var roles = JsonSerializer.Deserialize<HashSet<string>>(entity.RolesJson) ?? [];
        return new ProvisionedUserSnapshot(entity.UserId, entity.Email, entity.UserName, entity.BranchId, entity.BranchName, permissions, roles);
    }

    public async Task<IReadOnlyList<ProvisionedBranchOption>> GetProvisionedBranchesAsync(string? email, CancellationToken cancellationToken)
    {
        var query = _db.LocalUsers.AsNoTracking();
        // A null or blank email lists branches across all stored users.
        if (!string.IsNullOrWhiteSpace(email))
        {
            var normalized = email.Trim().ToLowerInvariant();
            query = query.Where(x => x.Email == normalized);
        }

        // One option per branch. The name is the first row's BranchName in the group, which may be
        // null.
        var rows = await query
            .GroupBy(x => x.BranchId)
            .Select(x => new { BranchId = x.Key, BranchName = x.Select(y => y.BranchName).FirstOrDefault() })
            .ToListAsync(cancellationToken);

        // A missing name becomes a label from the first 8 characters of the Guid, e.g. "Branch
        // 3f2a9c1b". Sorting runs in memory after these labels are built.
        return rows
            .Select(x => new ProvisionedBranchOption(x.BranchId, string.IsNullOrWhiteSpace(x.BranchName) ? $"Branch {x.BranchId.ToString()[..8]}" : x.BranchName!))
            .OrderBy(x => x.BranchName)
            .ToList();
    }

    /// <summary>
    /// Not authenticated, every nullable field null, and empty permission and role sets.
    /// </summary>
    private static LocalSessionSnapshot EmptySession() => new(false, null, null, null, null, null, null, null, null, new HashSet<string>(), new HashSet<string>());

    private static string HashLegacy(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Blank input becomes null. Off Windows the token is stored as given. On Windows it is
    /// encrypted for the current Windows user and tagged "dpapi:" so Unprotect can recognise it.
    /// Encryption failures surface as InvalidOperationException, which SaveSessionAsync does not
    /// catch.
    /// </summary>
    private static string? Protect(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (!OperatingSystem.IsWindows()) return value;
        try
        {
            var raw = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
            return $"dpapi:{Convert.ToBase64String(raw)}";
        }
        catch (CryptographicException exception)
        {
            throw new InvalidOperationException("Failed to protect desktop token payload with DPAPI.", exception);
        }
    }
    private static string? Unprotect(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Off Windows there is no decryption; a "dpapi:" prefix is stripped and the rest returned
        // as stored.
        if (!OperatingSystem.IsWindows())
        {
            return value.StartsWith("dpapi:", StringComparison.Ordinal)
                ? value["dpapi:".Length..]
                : value;
        }

        // On Windows every stored token must carry the prefix. All failures become
        // InvalidOperationException so GetSessionAsync's handler can reset the session.
        if (!value.StartsWith("dpapi:", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Unprotected desktop token payload detected in local session storage.");
        }

        try
        {
            var protectedPayload = Convert.FromBase64String(value["dpapi:".Length..]);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedPayload, null, DataProtectionScope.CurrentUser));
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            throw new InvalidOperationException("Failed to unprotect desktop token payload with DPAPI.", exception);
        }
    }

    private sealed record Argon2PasswordPayload(string Algo, string? Params, string Salt, string Hash)
    {
        /// <summary>
        /// Each property re-parses Params on every read.
        /// </summary>
        public int Iterations => ReadIntParameter("t", Argon2Iterations);
        public int MemorySizeKb => ReadIntParameter("m", Argon2MemorySizeKb);
        public int Parallelism => ReadIntParameter("p", Argon2Parallelism);

        /// <summary>
        /// Scans comma-separated key=value segments case-insensitively. For "m=65536, t=3,p=2" and
        /// key "t", the second segment trims to "t=3" and yields 3. A value that is non-numeric or
        /// not positive, as in "t=0", is skipped, and if no later segment matches, the fallback is
        /// returned. With duplicate keys the first valid value wins.
        /// </summary>
        private int ReadIntParameter(string key, int fallback)
        {
            if (string.IsNullOrWhiteSpace(Params))
            {
                return fallback;
            }

            var segments = Params.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var segment in segments)
            {
                var parts = segment.Split('=', 2, StringSplitOptions.TrimEntries);
                if (parts.Length != 2 || !string.Equals(parts[0], key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (int.TryParse(parts[1], out var value) && value > 0)
                {
                    return value;
                }
            }

            return fallback;
        }
    }
}
