/*
 * An identity user keyed by Guid whose stored claims build a principal and answer the
 * password-change flag.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Identity;

namespace Quasar.Common.Authentication;

public class User : IdentityUser<Guid>
{
    public ICollection<IdentityUserClaim<Guid>> Claims { get; set; } = new List<IdentityUserClaim<Guid>>();

    public ClaimsPrincipal GetPrincipal()
    {
        return new ClaimsPrincipal(
            new ClaimsIdentity(
                Claims.Select(
                    x => new Claim(x.ClaimType ?? "", x.ClaimValue ?? "")
                )
            )
        );
    }
    
    public bool MustChangePassword() =>
        bool.TryParse(Claims.Where(x => x.ClaimType == Quasar.Common.Authentication.Claims.MustChangePassword).Select(c => c.ClaimValue).SingleOrDefault(), out var result) && result;
}
