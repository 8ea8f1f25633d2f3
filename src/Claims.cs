namespace Quasar.Common.Authentication;

public static class Claims
{
    /// <summary>
    /// The value is "MustChangePassword" and must match the stored ClaimType exactly.
    /// </summary>
    public const string MustChangePassword = nameof(MustChangePassword);
}
