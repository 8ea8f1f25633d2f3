/*
 * Overrides the Identity user store's lookups by id, normalized name and normalized email so each
 * one also loads the user's claims, and a user fetched through UserManager carries them already.
 * All three lookups go through one private query.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace Quasar.Common.Authentication;

/// <summary>
/// Loads the stored claims with every user it finds, so GetPrincipal and MustChangePassword can
/// read them.
/// </summary>
public class EagerLoadUserStore<TUser> : UserStore<TUser, IdentityRole<Guid>, DbContext<TUser>, Guid>
    where TUser : User
{
    public EagerLoadUserStore(DbContext<TUser> context, IdentityErrorDescriber? describer = null) : base(context, describer)
    {
    }

    public override Task<TUser?> FindByIdAsync(string userId, CancellationToken cancellationToken = default)
    {
        // The string id is parsed into the Guid key first, so the predicate compares values of the
        // same type.
        var id = ConvertIdFromString(userId);
        return Find(x => x.Id == id, cancellationToken);
    }

    public override Task<TUser?> FindByNameAsync(string normalizedUserName, CancellationToken cancellationToken = default) =>
        Find(x => x.NormalizedUserName == normalizedUserName, cancellationToken);

    public override Task<TUser?> FindByEmailAsync(string normalizedEmail, CancellationToken cancellationToken = default) =>
        Find(x => x.NormalizedEmail == normalizedEmail, cancellationToken);

    private Task<TUser?> Find(Expression<Func<TUser, bool>> predicate, CancellationToken cancellationToken)
    {
        // SingleOrDefaultAsync gives null when nothing matches and throws if two users share the
        // value, so names and emails must be unique.
        return Users.Include(x => x.Claims).SingleOrDefaultAsync(predicate, cancellationToken);
    }
}
