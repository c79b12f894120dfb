/*
 * Exercises the identity extensions: ExtendedIdentityUserManager for creating users and checking
 * organization-unit and role assignment, the extended organization-unit and user repositories for
 * filtered, paged and sorted reads, and the setting that turns identity sessions on or off. Most
 * tests run in one DI scope from InScopeAsync, which builds a fresh application, optionally with
 * configuration settings. TreeAsync inserts a fixed unit tree whose dotted codes encode parent and
 * child, and UserAsync inserts users who belong to given unit ids. Tests that need a replaced
 * service use StartWebAsync instead.
 */
using System.Security.Claims;
using Microsoft.Extensions.DependencyInjection;
using OBSAVIK.Contracts.Identity;
using OBSAVIK.Exceptions;
using OBSAVIK.Identity.Domain;
using Volo.Abp;
using Volo.Abp.Identity;
using Volo.Abp.Identity.Session;
using Volo.Abp.Security.Claims;

namespace OBSAVIK;

public class IdentityTests
{
    /// <summary>
    /// Allows only "Teacher" for any unit, so assigning "Admin" is rejected.
    /// </summary>
    private class TeacherOnly : IOrganizationUnitTypeRoleManager
    {
        public Task<IEnumerable<string>> GetAssignableRolesByOrganizationUnitIdAsync(Guid id, CancellationToken token) =>
            Task.FromResult<IEnumerable<string>>(["Teacher"]);
    }

    /// <summary>
    /// Builds an application with the given settings, opens a scope and runs the test with its
    /// provider; both are disposed when the test ends.
    /// </summary>
    private static async Task InScopeAsync(Func<IServiceProvider, Task> test, Dictionary<string, string?>? settings = null)
    {
        using var application = await TestApplication.CreateAsync(settings);
        using var scope = application.ServiceProvider.CreateScope();
        await test(scope.ServiceProvider);
    }

    /// <summary>
    /// The test expects the IdentityUserManager registration to be the extended manager; the cast
    /// throws otherwise.
    /// </summary>
    private static ExtendedIdentityUserManager Manager(IServiceProvider services) =>
        (ExtendedIdentityUserManager)services.GetRequiredService<IdentityUserManager>();

    private static async Task<Dictionary<string, OrganizationUnit>> TreeAsync(IServiceProvider services)
    {
        var tree = new Dictionary<string, OrganizationUnit>();
        // Units are inserted parents first so each child finds its parent's id in the dictionary,
        // and an empty parent name gives a null ParentId. Codes are five-digit segments joined by
        // dots: School (00001) has Art, Grade, Music and Sport, Grade has Class, and Other (00002)
        // is a second root.
        foreach (var (name, code, parent) in new[] { ("School", "00001", ""), ("Art", "00001.00001", "School"), ("Grade", "00001.00002", "School"),
            ("Music", "00001.00003", "School"), ("Sport", "00001.00004", "School"), ("Class", "00001.00002.00001", "Grade"), ("Other", "00002", "") })
        {
            // Code is set explicitly so the prefix and sort tests below can rely on these exact
            // values.
            var unit = new OrganizationUnit(Guid.NewGuid(), name, tree.GetValueOrDefault(parent)?.Id) { Code = code };
            tree[name] = await services.GetRequiredService<IOrganizationUnitRepository>().InsertAsync(unit);
        }

        return tree;
    }

    private static async Task<Guid> UserAsync(IServiceProvider services, string name, params Guid[] unitIds)
    {
        var user = new IdentityUser(Guid.NewGuid(), name, $"{name}@x.io");
        // Adds one membership for each unit id passed; with none the user belongs to no unit.
        Array.ForEach(unitIds, user.AddOrganizationUnit);
        return (await services.GetRequiredService<IIdentityUserRepository>().InsertAsync(user)).Id;
    }

    /// <summary>
    /// Defaults to a password that passes the policy, a fixed user name and email, and one random
    /// unit id; role names are the optional trailing arguments.
    /// </summary>
    private static IdentityUserCreateDto NewUser(string password = "Secret-123", params string[] roleNames) =>
        new() { UserName = "ann", Email = "ann@x.io", Password = password, RoleNames = roleNames, OrganizationUnitIds = [Guid.NewGuid()] };

    [Fact]
    public Task Manager_creates_user_with_roles_units_flags_and_lockout() => InScopeAsync(async services =>
    {
        var role = await services.GetRequiredService<IIdentityRoleRepository>().InsertAsync(new IdentityRole(Guid.NewGuid(), "Teacher"));
        var dto = NewUser(roleNames: "Teacher");
        dto.EmailConfirmed = dto.ShouldChangePasswordOnNextLogin = dto.LockoutEnabled = true;
        await Manager(services).CreateAsync(dto);

        // A fresh scope reads the user back from the store, so the roles, unit, flags and password
        // checked below were persisted and are not just held in memory.
        using var scope = services.CreateScope();
        var user = await scope.ServiceProvider.GetRequiredService<IIdentityUserRepository>().GetAsync(u => u.UserName == "ann");
        Assert.Equal(role.Id, Assert.Single(user.Roles).RoleId);
        Assert.Equal(dto.OrganizationUnitIds![0], Assert.Single(user.OrganizationUnits).OrganizationUnitId);
        Assert.True(user.EmailConfirmed && user.ShouldChangePasswordOnNextLogin && user.LockoutEnabled);
        // The user is created inactive even with the other flags set.
        Assert.False(user.IsActive);
        Assert.True(await Manager(scope.ServiceProvider).CheckPasswordAsync(user, "Secret-123"));
    });

    [Fact]
    public Task Create_rejects_an_unknown_role_and_a_weak_password_saving_nothing() => InScopeAsync(async services =>
    {
        // An unknown role and a password rejected by the policy both throw UserFriendlyException
        // with different messages.
        var unknownRole = await Assert.ThrowsAsync<UserFriendlyException>(() => Manager(services).CreateAsync(NewUser(roleNames: "Ghost")));
        Assert.Equal("Role not found: Ghost", unknownRole.Message);
        var weakPassword = await Assert.ThrowsAsync<UserFriendlyException>(() => Manager(services).CreateAsync(NewUser("abc")));
        Assert.StartsWith("Failed to create identity user", weakPassword.Message);
        // Neither failed attempt leaves a user named "ann" behind.
        Assert.Null(await Manager(services).FindByNameAsync("ann"));
    });

    [Fact]
    public Task Student_is_active_and_confirmed_without_roles_or_units() => InScopeAsync(async services =>
    {
        var dto = NewUser(roleNames: "Teacher");
        dto.ShouldChangePasswordOnNextLogin = true;

        // Student creation drops the DTO's role and unit, ignores its change-password flag, and
        // activates and confirms the user.
        var student = await Manager(services).CreateForStudentAsync(dto);

        Assert.True(student.IsActive && student.EmailConfirmed && !student.ShouldChangePasswordOnNextLogin);
        Assert.Empty(student.Roles);
        Assert.Empty(student.OrganizationUnits);
    });

    [Fact]
    public Task Unit_lookups_of_users_see_their_distinct_units() => InScopeAsync(async services =>
    {
        var manager = Manager(services);
        var unitId = Guid.NewGuid();
        var inUnit = await UserAsync(services, "ann", unitId);
        var inNone = await UserAsync(services, "bob");
        var inTwo = await UserAsync(services, "cid", unitId, Guid.NewGuid());
        // Returns the message of the BadRequestUserFriendlyException thrown for a user who does
        // not have exactly one unit.
        async Task<string> Rejected(Guid userId) =>
            (await Assert.ThrowsAsync<BadRequestUserFriendlyException>(() => manager.GetFirstOrganizationUnitIdByUserIdAsync(userId))).Message;

        // Every listed user must be in the unit: bob, in no unit, makes the first call false,
        // while cid, in two units including this one, still counts.
        Assert.False(await manager.AreUsersInAnyOrganizationUnitAsync(unitId, [inUnit, inNone]));
        Assert.True(await manager.AreUsersInAnyOrganizationUnitAsync(unitId, [inUnit, inTwo]));
        // A user with exactly one unit gets that unit's id; a user with none and a user with
        // several are rejected with different messages.
        Assert.Equal(unitId, await manager.GetFirstOrganizationUnitIdByUserIdAsync(inUnit));
        Assert.Contains("does not belong", await Rejected(inNone));
        Assert.Contains("multiple", await Rejected(inTwo));
    });

    [Fact]
    public async Task Assignment_needs_one_unit_below_the_caller_and_allowed_roles()
    {
        // TeacherOnly replaces the role manager for this host only, so the role check below
        // depends on it.
        await using var app = await TestApplication.StartWebAsync(_ => { }, services => services.AddSingleton<IOrganizationUnitTypeRoleManager, TeacherOnly>());
        using var scope = app.Services.CreateScope();
        var services = scope.ServiceProvider;
        var tree = await TreeAsync(services);
        async Task<string> Rejected(Guid[] ouIds, string role = "Teacher") =>
            (await Assert.ThrowsAsync<BadRequestUserFriendlyException>(() => Manager(services).ValidateOuAndRolesAssignmentForUserAsync(ouIds, [role]))).Message;

        var classId = tree["Class"].Id;
        // With no OrganizationUnitId claim on the caller, the assignment is rejected before the
        // units are examined.
        Assert.Contains("must be assigned", await Rejected([classId]));
        // While this block runs, the caller's principal carries an OrganizationUnitId claim naming
        // Grade.
        using (services.GetRequiredService<ICurrentPrincipalAccessor>().Change(new ClaimsPrincipal(new ClaimsIdentity([new Claim("OrganizationUnitId", tree["Grade"].Id.ToString())]))))
        {
            // Two units at once, a unit above the caller (School) and a role TeacherOnly does not
            // allow are each rejected, while one unit below the caller with Teacher passes without
            // throwing.
            Assert.Contains("exactly one", await Rejected([tree["Grade"].Id, classId]));
            Assert.Contains("this organization unit", await Rejected([tree["School"].Id]));
            Assert.Contains("these roles", await Rejected([classId], "Admin"));
            await Manager(services).ValidateOuAndRolesAssignmentForUserAsync([classId], ["Teacher"]);
        }
    }

    [Fact]
    public Task Filtered_list_pages_direct_children_by_name_with_the_pinned_unit_first() => InScopeAsync(async services =>
    {
        var tree = await TreeAsync(services);
        var repo = services.GetRequiredService<IExtendedOrganizationUnitRepository>();
        // School has four direct children; Class sits under Grade and is not counted. SortById
        // pins Sport to the front, the rest follow by name, and each page holds two.
        var input = new GetFilteredOrganizationUnitInput { ParentId = tree["School"].Id, SortById = tree["Sport"].Id, MaxResultCount = 2 };

        var (total, first) = await repo.GetFilteredListAsync(input);
        Assert.Equal(4, total);
        Assert.Equal(["Sport", "Art"], first.Select(u => u.DisplayName));
        input.SkipCount = 2;
        // Skipping two leaves Grade and Music, and the pinned Sport is not repeated on this page.
        var (_, second) = await repo.GetFilteredListAsync(input);
        Assert.Equal(["Grade", "Music"], second.Select(u => u.DisplayName));
        // Filter "S" keeps Music, with its lower-case s, and Sport, in name order, so the match
        // ignores case.
        var (filteredTotal, filtered) = await repo.GetFilteredListAsync(new GetFilteredOrganizationUnitInput { ParentId = input.ParentId, Filter = "S" });
        Assert.Equal(2, filteredTotal);
        Assert.Equal(["Music", "Sport"], filtered.Select(u => u.DisplayName));
    });

    [Fact]
    public Task Unit_repository_reads_descendants_member_counts_and_sorted_pages() => InScopeAsync(async services =>
    {
        var tree = await TreeAsync(services);
        await UserAsync(services, "ann", tree["Art"].Id, tree["Grade"].Id);
        await UserAsync(services, "bob", tree["Art"].Id);
        var repo = (IExtendedOrganizationUnitRepository)services.GetRequiredService<IOrganizationUnitRepository>();

        // The "00001" prefix returns School and every unit below it at any depth, including Class,
        // but not Other.
        var descendants = await repo.GetParentAndChildrenWithParentCodeAsync("00001");
        Assert.Equal(["Art", "Class", "Grade", "Music", "School", "Sport"], descendants.Select(u => u.DisplayName).Order());
        // Only units with members appear: Art has ann and bob, and Grade only ann.
        Assert.Equal(new Dictionary<Guid, int> { [tree["Art"].Id] = 2, [tree["Grade"].Id] = 1 }, await repo.GetMemberCountsAsync());
        // Descending by name gives Sport, School, Other, Music, Grade, Class, Art; skipping one
        // and taking two leaves School and Other, and the result is the same tracked instance
        // inserted earlier.
        var tracked = await repo.GetListAsync(sorting: "DisplayName desc", maxResultCount: 2, skipCount: 1);
        Assert.Equal(["School", "Other"], tracked.Select(u => u.DisplayName));
        Assert.Same(tree["School"], tracked[0]);
        // Filter "l" matches School and Class; code descending puts 00001.00002.00001 before
        // 00001, and the no-tracking read returns new instances.
        var untracked = await repo.GetListAsNoTrackingAsync(filterText: "l", sorting: "Code desc");
        Assert.Equal(["Class", "School"], untracked.Select(u => u.DisplayName));
        Assert.NotSame(tree["Class"], untracked[0]);
    });

    [Theory]
    [InlineData("false")]
    [InlineData(null)]
    public Task Session_switch_turns_storing_and_checking_off_only_when_false(string? isEnabled) => InScopeAsync(async services =>
    {
        // Only the literal "false" turns sessions off; a missing setting (null) leaves them on.
        var enabled = isEnabled != "false";
        var session = await services.GetRequiredService<IdentitySessionManager>().CreateAsync("s1", "Web", "Firefox", Guid.NewGuid(), null, "app", "10.0.0.1");
        var checker = services.GetRequiredService<IdentitySessionChecker>();

        Assert.Equal(enabled, session != null);
        Assert.Equal(enabled ? 1 : 0, (await services.GetRequiredService<IIdentitySessionRepository>().GetListAsync(s => s.SessionId == "s1")).Count);
        // The session created here counts as valid either way, while an unknown id is accepted
        // only when checking is off.
        Assert.True(await checker.IsValidateAsync("s1"));
        Assert.Equal(!enabled, await checker.IsValidateAsync("unknown"));
    }, new() { ["IdentitySessionCheck:IsEnabled"] = isEnabled });

    [Fact]
    public Task User_repository_applies_every_filter_within_the_given_units() => InScopeAsync(async services =>
    {
        var users = (IExtendedIdentityUserRepository)services.GetRequiredService<IIdentityUserRepository>();
        // a and b are the units searched; cid belongs to a third unit and must never appear.
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), roleId = Guid.NewGuid();
        // ann is created and modified two days ago and bob is modified now, so the one-day cutoff
        // below splits them in each date filter.
        var old = DateTime.Now.AddDays(-2);
        var ann = new IdentityUser(Guid.NewGuid(), "ann", "ann@x.io")
        {
            Name = "Ann", PhoneNumber = "111", EmailConfirmed = true, LockoutEnabled = true,
            LockoutEnd = DateTimeOffset.UtcNow.AddDays(1), CreationTime = old, LastModificationTime = old
        };
        ann.AddRole(roleId);
        ann.AddOrganizationUnit(a);
        var bob = new IdentityUser(Guid.NewGuid(), "bob", "bob@x.io") { Surname = "Ray", IsActive = false, IsExternal = true, LastModificationTime = DateTime.Now };
        bob.AddOrganizationUnit(b);
        await users.InsertAsync(ann);
        await users.InsertAsync(bob);
        await UserAsync(services, "cid", Guid.NewGuid());
        Guid[] units = [a, b];
        var day = DateTime.Now.AddDays(-1);
        // Compares the comma-joined user names of a list, in the order returned.
        async Task Is(string names, Task<List<IdentityUser>> list) => Assert.Equal(names, string.Join(",", (await list).Select(u => u.UserName)));

        await Is("ann,bob", users.GetListAsync(units));
        // Descending by name gives bob, ann; skipping one and taking one leaves ann.
        await Is("ann", users.GetListAsync(units, sorting: "UserName desc", skipCount: 1, maxResultCount: 1));
        await Is("ann", users.GetListAsync(units, filter: "nn"));
        await Is("ann", users.GetListAsync(units, roleId: roleId));
        await Is("bob", users.GetListAsync(units, organizationUnitId: b));
        await Is("bob", users.GetListAsync(units, userName: "bob"));
        await Is("ann", users.GetListAsync(units, phoneNumber: "111"));
        await Is("bob", users.GetListAsync(units, emailAddress: "bob@x.io"));
        await Is("ann", users.GetListAsync(units, name: "Ann"));
        await Is("bob", users.GetListAsync(units, surname: "Ray"));
        // ann counts as locked out because lockout is enabled and ends tomorrow.
        await Is("ann", users.GetListAsync(units, isLockedOut: true));
        await Is("bob", users.GetListAsync(units, notActive: true));
        await Is("ann", users.GetListAsync(units, emailConfirmed: true));
        await Is("bob", users.GetListAsync(units, isExternal: true));
        await Is("ann", users.GetListAsync(units, maxCreationTime: day));
        await Is("bob", users.GetListAsync(units, minCreationTime: day));
        await Is("ann", users.GetListAsync(units, maxModificationTime: day));
        await Is("bob", users.GetListAsync(units, minModificationTime: day));
        // The count takes the same unit list and filters as the list query, and only bob is
        // inactive.
        Assert.Equal(1, await users.GetCountAsync(units, notActive: true));
    });
}
