/*
 * Manages user accounts: checks whether any exist, logs in with a username and password returning
 * a LoginResult, and creates, lists, updates, deletes or imports users. Import takes an existing
 * password hash, while create and update take plain passwords, and update's new password may be
 * null.
 */
using NVR.Core.Entities;
using NVR.Core.Enums;

namespace NVR.Core.Interfaces;

public interface IAuthService
{
    Task<bool> AnyUsersExistAsync(CancellationToken ct = default);
    Task<LoginResult> LoginAsync(string username, string password, CancellationToken ct = default);
    Task<User> CreateUserAsync(string username, string password, Role role, CancellationToken ct = default);
    Task<List<User>> GetAllUsersAsync(CancellationToken ct = default);
    Task UpdateUserAsync(int userId, Role role, bool isEnabled, string? newPassword, CancellationToken ct = default);
    Task DeleteUserAsync(int userId, CancellationToken ct = default);
    Task ImportUserAsync(string username, string passwordHash, Role role, bool isEnabled, CancellationToken ct = default);
}
