/*
 * Names the built-in roles. Because of nameof, each constant's value equals its own name.
 */
namespace Quasar.Common.Authentication;

#pragma warning disable 1591
public static class Roles
{
    public const string SuperAdmin = nameof(SuperAdmin);
    public const string Admin = nameof(Admin);
}
#pragma warning restore 1591
