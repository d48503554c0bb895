/*
 * User roles; Admin, as the first member, is the default value.
 */
namespace NVR.Core.Enums;

public enum Role
{
    Admin,
    Remote,
    User
}
