/*
 * Manages user accounts and logins against the database, with every public method opening and
 * disposing its own context from the factory. Passwords are hashed and checked through
 * IPasswordHasher, except on import, where a hash is stored as given. Update and delete share one
 * rule, checked through AnyOtherEnabledAdminAsync before any change is written: at least one
 * enabled Admin must be left. Import matches by username and either adds a user or overwrites an
 * existing one.
 */
using Microsoft.EntityFrameworkCore;
using NVR.Core.Entities;
using NVR.Core.Enums;
using NVR.Core.Interfaces;

namespace NVR.Data.Services;

public class AuthService : IAuthService
{
    // IDbContextFactory rather than a scoped DbContext: each call creates and
    // disposes its own short-lived context.
    private readonly IDbContextFactory<NvrDbContext> _dbFactory;
    private readonly IPasswordHasher _passwordHasher;

    public AuthService(IDbContextFactory<NvrDbContext> dbFactory, IPasswordHasher passwordHasher)
    {
        _dbFactory = dbFactory;
        _passwordHasher = passwordHasher;
    }

    public async Task<bool> AnyUsersExistAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.Users.AnyAsync(ct);
    }

    public async Task<LoginResult> LoginAsync(string username, string password, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // SingleOrDefaultAsync throws on more than one match; the unique Username index keeps that
        // from happening.
        var user = await db.Users.SingleOrDefaultAsync(u => u.Username == username, ct);

        // Deliberately the same generic message for both "no such user" and "wrong
        // password" — don't leak which usernames exist.
        if (user is null || !user.IsEnabled || !_passwordHasher.Verify(password, user.PasswordHash))
        {
            return new LoginResult(false, null, "Invalid username or password.");
        }

        // Only a successful login stamps LastLoginAt, and the saved user is returned to the
        // caller.
        user.LastLoginAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        return new LoginResult(true, user, null);
    }

    public async Task<User> CreateUserAsync(string username, string password, Role role, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // If another call inserts the same name between this check and the save, the unique index
        // makes SaveChangesAsync fail instead.
        if (await db.Users.AnyAsync(u => u.Username == username, ct))
        {
            throw new InvalidOperationException($"A user named '{username}' already exists.");
        }

        var user = new User
        {
            Username = username,
            PasswordHash = _passwordHasher.Hash(password),
            Role = role,
            IsEnabled = true,
            CreatedAt = DateTimeOffset.UtcNow,
        };
        db.Users.Add(user);
        await db.SaveChangesAsync(ct);
        return user;
    }

    public async Task<List<User>> GetAllUsersAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.Users.OrderBy(u => u.Username).ToListAsync(ct);
    }

    public async Task UpdateUserAsync(int userId, Role role, bool isEnabled, string? newPassword, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var user = await db.Users.SingleOrDefaultAsync(u => u.Id == userId, ct)
            ?? throw new InvalidOperationException("User no longer exists.");

        // Guard against leaving the system with no way to administer it at all: unless
        // this user stays an enabled Admin after the save, some other enabled Admin
        // must exist, no matter who's asking.
        var remainsEnabledAdmin = role == Role.Admin && isEnabled;
        // Example: the sole enabled Admin asks to disable their own account, so
        // remainsEnabledAdmin is false, the query finds no other enabled Admin and the update
        // throws; had they stayed an enabled Admin, the query would not run at all.
        if (!remainsEnabledAdmin && !await AnyOtherEnabledAdminAsync(db, userId, ct))
        {
            throw new InvalidOperationException("At least one enabled Admin account must remain.");
        }

        user.Role = role;
        user.IsEnabled = isEnabled;
        // A null or empty newPassword leaves the stored hash untouched.
        if (!string.IsNullOrEmpty(newPassword))
        {
            user.PasswordHash = _passwordHasher.Hash(newPassword);
        }
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteUserAsync(int userId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // The check runs whatever the target's role; ExecuteDeleteAsync then deletes in the
        // database directly without loading the user, and an unknown userId simply removes no
        // rows.
        if (!await AnyOtherEnabledAdminAsync(db, userId, ct))
        {
            throw new InvalidOperationException("At least one enabled Admin account must remain.");
        }
        await db.Users.Where(u => u.Id == userId).ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// Leaves out the user being changed, so that user's current Admin status never counts toward
    /// the rule.
    /// </summary>
    private static Task<bool> AnyOtherEnabledAdminAsync(NvrDbContext db, int excludingUserId, CancellationToken ct)
        => db.Users.AnyAsync(u => u.Id != excludingUserId && u.Role == Role.Admin && u.IsEnabled, ct);

    public async Task ImportUserAsync(string username, string passwordHash, Role role, bool isEnabled, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var existing = await db.Users.SingleOrDefaultAsync(u => u.Username == username, ct);
        if (existing is null)
        {
            db.Users.Add(new User
            {
                Username = username,
                PasswordHash = passwordHash,
                Role = role,
                IsEnabled = isEnabled,
                CreatedAt = DateTimeOffset.UtcNow,
            });
        }
        else
        {
            // An existing user keeps its Id and CreatedAt; only the hash, role and enabled flag
            // are overwritten.
            existing.PasswordHash = passwordHash;
            existing.Role = role;
            existing.IsEnabled = isEnabled;
        }
        await db.SaveChangesAsync(ct);
    }
}
