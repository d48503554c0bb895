/*
 * Tracks the signed-in user and their permissions; SignIn and SignOut change it, and Changed is
 * the event for those changes.
 */
using NVR.Core.Entities;

namespace NVR.Core.Interfaces;

public interface ICurrentUserContext
{
    User? CurrentUser { get; }
    bool IsSignedIn { get; }
    bool CanManageCameras { get; }
    bool CanEditSettings { get; }

    void SignIn(User user);
    void SignOut();
    event EventHandler? Changed;
}
