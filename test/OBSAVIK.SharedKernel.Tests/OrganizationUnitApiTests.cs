/*
 * Tests the organization-unit endpoints and app service against a seeded unit tree. One test goes
 * over HTTP through a derived controller, with the caller's unit taken from a request header. The
 * other calls the service directly to show that reads are cached and that each invalidation
 * refreshes only its own method. SeedAsync runs inside a scope after the host has started.
 * Principal supplies the user, with or without a unit claim.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using OBSAVIK.Contracts.Identity;
using OBSAVIK.Identity.HttpApi;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Identity;
using Volo.Abp.Security.Claims;

namespace OBSAVIK;

/// <summary>
/// Closes the generic controller over GetFilteredOrganizationUnitInput so the test assembly holds a
/// concrete controller, which the first test registers as an application part.
/// </summary>
public class TestOrganizationUnitController(ICustomOrganizationUnitAppService s) : OrganizationUnitControllerExtended<GetFilteredOrganizationUnitInput>(s);

public class OrganizationUnitApiTests
{
    /// <summary>
    /// Every principal carries the same NameIdentifier claim, but the OrganizationUnitId claim is
    /// added only for a non-empty id, so a missing header yields a user with no unit. The non-empty
    /// authentication type marks the identity as authenticated.
    /// </summary>
    private static ClaimsPrincipal Principal(string? unitId) => new(new ClaimsIdentity(
        new[] { new Claim(ClaimTypes.NameIdentifier, "6f1c3e4a-1111-4d7e-9a55-0c2b7d8e9f10") }
            .Concat(string.IsNullOrEmpty(unitId) ? [] : [new Claim("OrganizationUnitId", unitId)]), "test"));

    /// <summary>Head (Beta (Delta), Alpha) and Other; returns the ids of Head and Other.</summary>
    private static async Task<(Guid head, Guid other)> SeedAsync(IServiceProvider services)
    {
        var repository = services.GetRequiredService<IOrganizationUnitRepository>();
        // Each child code is its parent's code plus one five-digit segment: Beta and Alpha sit
        // directly under Head, Delta is Head's grandchild through Beta, and Other is a separate
        // root.
        Guid head = Guid.NewGuid(), beta = Guid.NewGuid(), other = Guid.NewGuid();
        await repository.InsertAsync(new OrganizationUnit(head, "Head") { Code = "00001" });
        await repository.InsertAsync(new OrganizationUnit(beta, "Beta", head) { Code = "00001.00001" });
        await repository.InsertAsync(new OrganizationUnit(Guid.NewGuid(), "Alpha", head) { Code = "00001.00002" });
        await repository.InsertAsync(new OrganizationUnit(Guid.NewGuid(), "Delta", beta) { Code = "00001.00001.00001" });
        await repository.InsertAsync(new OrganizationUnit(other, "Other") { Code = "00002" });
        return (head, other);
    }

    [Fact]
    public async Task Derived_controller_answers_the_current_users_units_or_400_without_one()
    {
        await using var app = await TestApplication.StartWebAsync(pipeline =>
        {
            // Registered before the controller endpoints, so every request's user is rebuilt from
            // the "unit" header first.
            pipeline.Use((context, next) =>
            {
                context.User = Principal(context.Request.Headers["unit"]);
                return next();
            });
            pipeline.MapControllers();
        }, services => services.AddControllers().AddApplicationPart(typeof(OrganizationUnitApiTests).Assembly));
        using var scope = app.Services.CreateScope();
        var (head, _) = await SeedAsync(scope.ServiceProvider);
        var client = app.GetTestClient();
        const string route = "api/identity/organization-unit/";

        // No header has been sent yet, so the user has no unit and both endpoints answer 400; the
        // body names the error code.
        var noUnit = await client.GetAsync(route + "direct-children");
        Assert.Equal(HttpStatusCode.BadRequest, noUnit.StatusCode);
        Assert.Contains("CurrentUserNotAssignedToOrganizationUnit", await noUnit.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync(route + "assignable-units")).StatusCode);

        // Added to the client's defaults, so every later request acts as a member of Head.
        client.DefaultRequestHeaders.Add("unit", head.ToString());
        var children = await client.GetFromJsonAsync<PagedResultDto<OrganizationUnitWithDetailsDto>>(route + "direct-children");
        // Only Head's direct children count (Delta is a grandchild), and they come back ordered by
        // name.
        Assert.Equal(2, children!.TotalCount);
        Assert.Equal(["Alpha", "Beta"], children.Items.Select(x => x.DisplayName));

        var assignable = await client.GetFromJsonAsync<List<OrganizationUnitWithDetailsDto>>(route + "assignable-units");
        // Head itself plus all its descendants, never Other; sorted here because the response
        // order is not asserted.
        Assert.Equal(["Alpha", "Beta", "Delta", "Head"], assignable!.Select(x => x.DisplayName).Order());

        // The lower-case "eta" in "Beta" still matches "BET", so the filter ignores case; ParentId
        // limits the match to Head's children.
        var filtered = await client.GetFromJsonAsync<PagedResultDto<OrganizationUnitWithDetailsDto>>(
            route + $"filtered?ParentId={head}&Filter=BET");
        Assert.Equal("Beta", Assert.Single(filtered!.Items).DisplayName);
    }

    [Fact]
    public async Task Reads_are_cached_and_each_invalidation_removes_only_its_methods_entries_for_its_unit()
    {
        using var application = await TestApplication.CreateAsync();
        using var scope = application.ServiceProvider.CreateScope();
        var (head, other) = await SeedAsync(scope.ServiceProvider);
        var repository = scope.ServiceProvider.GetRequiredService<IOrganizationUnitRepository>();
        var service = scope.ServiceProvider.GetRequiredService<ICustomOrganizationUnitAppService>();
        var principalAccessor = scope.ServiceProvider.GetRequiredService<ICurrentPrincipalAccessor>();

        // Yields, in order: Head's direct children, Head's assignable units, the filtered list
        // under Head, and Other's direct children, each read under the matching user.
        async Task<string> ReadAsync()
        {
            long[] counts;
            using (principalAccessor.Change(Principal(head.ToString())))
            {
                counts =
                [
                    (await service.GetDirectChildrenUnitsForCurrentUser()).TotalCount,
                    (await service.GetAssignableOrgUnitsByCurrentUser()).Count,
                    (await service.GetFilteredListAsync(new GetFilteredOrganizationUnitInput { ParentId = head })).TotalCount
                ];
            }

            using (principalAccessor.Change(Principal(other.ToString())))
            {
                return string.Join(" ", counts.Append((await service.GetDirectChildrenUnitsForCurrentUser()).TotalCount));
            }
        }

        // Head has 2 children (Alpha, Beta) and 4 assignable units (itself, Alpha, Beta, Delta);
        // Other has no children.
        Assert.Equal("2 4 2 0", await ReadAsync());
        await repository.InsertAsync(new OrganizationUnit(Guid.NewGuid(), "Gamma", head) { Code = "00001.00003" });
        await repository.InsertAsync(new OrganizationUnit(Guid.NewGuid(), "Epsilon", other) { Code = "00002.00001" });
        // The new Gamma and Epsilon do not show up yet, because all four reads are answered from
        // cache.
        Assert.Equal("2 4 2 0", await ReadAsync());

        // Only Head's direct-children entry refreshes: 2 becomes 3 with Gamma, while Other's entry
        // stays stale at 0.
        await service.InvalidateGetDirectChildrenUnitsForCurrentUserCacheAsync(head);
        Assert.Equal("3 4 2 0", await ReadAsync());
        await service.InvalidateGetAssignableOrgUnitsByCurrentUserCacheAsync(head);
        Assert.Equal("3 5 2 0", await ReadAsync());
        // Takes no unit id and refreshes the filtered list, which now also finds Gamma.
        await service.InvalidateGetFilteredListAsyncCacheAsync();
        Assert.Equal("3 5 3 0", await ReadAsync());
        // Only now does Other's entry pick up Epsilon.
        await service.InvalidateGetDirectChildrenUnitsForCurrentUserCacheAsync(other);
        Assert.Equal("3 5 3 1", await ReadAsync());
    }
}
