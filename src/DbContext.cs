using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace Quasar.Common.Authentication;

public class DbContext<TUser> : IdentityDbContext<TUser, IdentityRole<Guid>, Guid>
    where TUser : User
{
    public DbContext(DbContextOptions options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);

        // User.Claims is the navigation of Identity's own user-claims relationship, not a second one.
        builder.Entity<TUser>().HasMany(x => x.Claims).WithOne().HasForeignKey(x => x.UserId).IsRequired();
    }
}
