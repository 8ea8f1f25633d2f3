namespace Quasar.Common.Authentication;

public static class Claims
{
    /// <summary>
    /// The value is "MustChangePassword" and must match the stored ClaimType exactly.
    /// </summary>
    public const string MustChangePassword = nameof(MustChangePassword);

    /// <summary>
    /// A permission claim's value is the permission's name.
    /// </summary>
    public const string Permission = nameof(Permission);
}
