// Stand-in for ABP's Volo.Abp.Identity.EntityFrameworkCore package (not served here): the identity
// DbContext, its EF Core repositories, and the module that registers them with ASP.NET Core Identity,
// with a sign-in manager that, as ABP's does, lets no inactive user sign in.
// The host registers IdentityDbContext with its own provider (AddDbContext). Not ABP itself.

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;
using IdentityUser = Volo.Abp.Identity.IdentityUser;

namespace Volo.Abp.Identity.EntityFrameworkCore
{
    /// <summary>
    /// Maps the identity entities into one EF Core context and exposes them through generic EF Core
    /// repositories. The module registers ASP.NET Core Identity so that
    /// UserManager&lt;IdentityUser&gt; resolves to IdentityUserManager over IdentityUserStore.
    /// </summary>
    public interface IIdentityDbContext : IEfCoreDbContext
    {
        DbSet<IdentityUser> Users { get; }
    }

    /// <summary>
    /// This is a plain DbContext, not ABP's AbpDbContext, so tables take EF Core's default names
    /// instead of Abp-prefixed ones such as AbpUsers, and no ABP auditing or data filters apply.
    /// </summary>
    public class IdentityDbContext(DbContextOptions<IdentityDbContext> options) : DbContext(options), IIdentityDbContext
    {
        public DbSet<IdentityUser> Users => Set<IdentityUser>();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<IdentityUser>(user =>
            {
                user.HasMany(u => u.Roles).WithOne().HasForeignKey(r => r.UserId);
                user.HasMany(u => u.OrganizationUnits).WithOne().HasForeignKey(ou => ou.UserId);
                // Stored as a number, so lockout ends compare on every provider.
                user.Property(u => u.LockoutEnd).HasConversion(new DateTimeOffsetToBinaryConverter());
            });
            modelBuilder.Entity<IdentityUserRole>().HasKey(r => new { r.UserId, r.RoleId });
            modelBuilder.Entity<IdentityUserOrganizationUnit>().HasKey(ou => new { ou.UserId, ou.OrganizationUnitId });
            modelBuilder.Entity<IdentityRole>();
            modelBuilder.Entity<OrganizationUnit>();
            modelBuilder.Entity<IdentitySession>();
        }
    }

    public static class IdentityEfCoreQueryableExtensions
    {
        public static IQueryable<IdentityUser> IncludeDetails(this IQueryable<IdentityUser> queryable, bool include = true) =>
            include ? queryable.Include(u => u.Roles).Include(u => u.OrganizationUnits) : queryable;

        /// <summary>The stand-in OrganizationUnit keeps no child collections, so there is nothing to include.</summary>
        public static IQueryable<OrganizationUnit> IncludeDetails(this IQueryable<OrganizationUnit> queryable, bool include = true) => queryable;
    }

    public class EfCoreIdentityUserRepository(IDbContextProvider<IIdentityDbContext> dbContextProvider)
        : EfCoreRepository<IIdentityDbContext, IdentityUser, Guid>(dbContextProvider), IIdentityUserRepository
    {
        public override async Task<IQueryable<IdentityUser>> WithDetailsAsync() => (await GetQueryableAsync()).IncludeDetails();
    }

    public class EfCoreIdentityRoleRepository(IDbContextProvider<IIdentityDbContext> dbContextProvider)
        : EfCoreRepository<IIdentityDbContext, IdentityRole, Guid>(dbContextProvider), IIdentityRoleRepository;

    public class EfCoreOrganizationUnitRepository(IDbContextProvider<IIdentityDbContext> dbContextProvider)
        : EfCoreRepository<IIdentityDbContext, OrganizationUnit, Guid>(dbContextProvider), IOrganizationUnitRepository;

    public class EfCoreIdentitySessionRepository(IDbContextProvider<IIdentityDbContext> dbContextProvider)
        : EfCoreRepository<IIdentityDbContext, IdentitySession, Guid>(dbContextProvider), IIdentitySessionRepository;

    public class AbpSignInManager(
        UserManager<IdentityUser> userManager,
        IHttpContextAccessor contextAccessor,
        IUserClaimsPrincipalFactory<IdentityUser> claimsFactory,
        IOptions<IdentityOptions> optionsAccessor,
        ILogger<SignInManager<IdentityUser>> logger,
        IAuthenticationSchemeProvider schemes,
        IUserConfirmation<IdentityUser> confirmation)
        : SignInManager<IdentityUser>(userManager, contextAccessor, claimsFactory, optionsAccessor, logger, schemes, confirmation)
    {
        public override async Task<bool> CanSignInAsync(IdentityUser user) => user.IsActive && await base.CanSignInAsync(user);
    }

    [DependsOn(typeof(AbpAspNetCoreMvcModule), typeof(AbpCachingModule))]
    public class AbpIdentityEntityFrameworkCoreModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var services = context.Services;
            services.AddAuthentication();
            services.AddIdentityCore<IdentityUser>().AddSignInManager<AbpSignInManager>();
            services.AddScoped<IdentityUserStore>();
            services.AddScoped<IUserStore<IdentityUser>>(provider => provider.GetRequiredService<IdentityUserStore>());
            services.AddScoped<IdentityUserManager>();
            services.Replace(ServiceDescriptor.Scoped<UserManager<IdentityUser>>(provider => provider.GetRequiredService<IdentityUserManager>()));

            services.AddTransient(typeof(IDbContextProvider<>), typeof(DbContextProvider<>));
            services.AddScoped<IIdentityDbContext>(provider => provider.GetRequiredService<IdentityDbContext>());
            services.AddTransient<IIdentityUserRepository, EfCoreIdentityUserRepository>();
            services.AddTransient<IIdentityRoleRepository, EfCoreIdentityRoleRepository>();
            services.AddTransient<IOrganizationUnitRepository, EfCoreOrganizationUnitRepository>();
            services.AddTransient<IIdentitySessionRepository, EfCoreIdentitySessionRepository>();
        }
    }
}
