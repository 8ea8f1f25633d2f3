/*
 * Swaps the English descriptions of Identity's validation errors for localized text wherever a
 * resource exists. Each override first asks the base describer for its error, which brings the
 * Code and the default text. It then hands that error to one lookup, along with its own arguments.
 * The Code is left unchanged, so only the Description differs.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Localization;

namespace Quasar.Common.Authentication;

/// <summary>
/// Resource entries are named after the error codes, such as PasswordTooShort or DuplicateEmail, in
/// the localizer for this type.
/// </summary>
public class LocalizedIdentityErrorDescriber : IdentityErrorDescriber
{
    private readonly IStringLocalizer<LocalizedIdentityErrorDescriber> localizer;

    public LocalizedIdentityErrorDescriber(IStringLocalizer<LocalizedIdentityErrorDescriber> localizer)
    {
        this.localizer = localizer;
    }

    public override IdentityError DefaultError() => Localize(base.DefaultError());
    public override IdentityError ConcurrencyFailure() => Localize(base.ConcurrencyFailure());
    public override IdentityError PasswordMismatch() => Localize(base.PasswordMismatch());
    public override IdentityError InvalidToken() => Localize(base.InvalidToken());
    public override IdentityError RecoveryCodeRedemptionFailed() => Localize(base.RecoveryCodeRedemptionFailed());
    public override IdentityError LoginAlreadyAssociated() => Localize(base.LoginAlreadyAssociated());
    /// <summary>
    /// Overrides that take a value pass it on as format argument {0}, so a resource string can
    /// place the user name, email, role or count.
    /// </summary>
    public override IdentityError InvalidUserName(string? userName) => Localize(base.InvalidUserName(userName), userName);
    public override IdentityError InvalidEmail(string? email) => Localize(base.InvalidEmail(email), email);
    public override IdentityError DuplicateUserName(string userName) => Localize(base.DuplicateUserName(userName), userName);
    public override IdentityError DuplicateEmail(string email) => Localize(base.DuplicateEmail(email), email);
    public override IdentityError InvalidRoleName(string? role) => Localize(base.InvalidRoleName(role), role);
    public override IdentityError DuplicateRoleName(string role) => Localize(base.DuplicateRoleName(role), role);
    public override IdentityError UserAlreadyHasPassword() => Localize(base.UserAlreadyHasPassword());
    public override IdentityError UserLockoutNotEnabled() => Localize(base.UserLockoutNotEnabled());
    public override IdentityError UserAlreadyInRole(string role) => Localize(base.UserAlreadyInRole(role), role);
    public override IdentityError UserNotInRole(string role) => Localize(base.UserNotInRole(role), role);
    /// <summary>
    /// With the entry 'Mindestens {0} Zeichen.', PasswordTooShort(8) yields 'Mindestens 8
    /// Zeichen.'.
    /// </summary>
    public override IdentityError PasswordTooShort(int length) => Localize(base.PasswordTooShort(length), length);
    public override IdentityError PasswordRequiresUniqueChars(int uniqueChars) => Localize(base.PasswordRequiresUniqueChars(uniqueChars), uniqueChars);
    public override IdentityError PasswordRequiresNonAlphanumeric() => Localize(base.PasswordRequiresNonAlphanumeric());
    public override IdentityError PasswordRequiresDigit() => Localize(base.PasswordRequiresDigit());
    public override IdentityError PasswordRequiresLower() => Localize(base.PasswordRequiresLower());
    public override IdentityError PasswordRequiresUpper() => Localize(base.PasswordRequiresUpper());

    /// <summary>
    /// Looks the description up by the error's Code, formatted with the arguments; without an
    /// entry the default English text stays.
    /// </summary>
    private IdentityError Localize(IdentityError error, params object?[] arguments)
    {
        // Indexing with arguments both looks the entry up and formats it. A missing entry is
        // flagged by ResourceNotFound instead of an exception, and the check below then keeps the
        // English text.
        var text = localizer[error.Code, arguments!];
        if (!text.ResourceNotFound)
            error.Description = text.Value;
        // Returns the same IdentityError instance, changed in place.
        return error;
    }
}
