/*
 * Tests the blob extension helpers that save, read and delete with verification and a timeout, and
 * the repository helpers that query with or without tracking and with projections. The normal blob
 * path uses the registered test container, while the timeout path uses a hand-written container
 * that never finishes. The repository test seeds two roles in one scope, reads them back in a
 * fresh scope and inspects that scope's DbContext change tracker to tell tracked results from
 * untracked ones.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Volo.Abp;
using Volo.Abp.BlobStoring;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.Identity.EntityFrameworkCore;

namespace OBSAVIK;

public class BlobAndRepositoryTests
{
    /// <summary>
    /// Container whose save, get and delete never complete until their token is cancelled. It
    /// records each token so the test can check that a timeout cancels the provider's work;
    /// ExistsAsync answers true at once.
    /// </summary>
    private class HangingBlobContainer : IBlobContainer
    {
        public List<CancellationToken> Tokens { get; } = [];

        private async Task<T> HangAsync<T>(CancellationToken token)
        {
            Tokens.Add(token);
            // The infinite delay ends only through cancellation, which surfaces as an
            // OperationCanceledException.
            await Task.Delay(Timeout.Infinite, token);
            return default!;
        }

        public Task SaveAsync(string name, Stream stream, bool overrideExisting = false, CancellationToken cancellationToken = default) => HangAsync<bool>(cancellationToken);
        public Task<Stream> GetAsync(string name, CancellationToken cancellationToken = default) => HangAsync<Stream>(cancellationToken);
        public Task<bool> DeleteAsync(string name, CancellationToken cancellationToken = default) => HangAsync<bool>(cancellationToken);
        public Task<bool> ExistsAsync(string name, CancellationToken cancellationToken = default) => Task.FromResult(true);
    }

    [Fact]
    public async Task Blob_is_saved_verified_read_and_deleted_and_an_existing_one_is_kept()
    {
        using var application = await TestApplication.CreateAsync();
        var container = application.ServiceProvider.GetRequiredService<IBlobContainer<TestBlobContainer>>();
        var localizer = application.ServiceProvider.GetRequiredService<IStringLocalizer>();

        // The stream's Position is 3, its end, yet [1, 2, 3] is read back below, so the helper
        // saves from the start and not from the current position.
        await container.SaveAndVerifyAsync("a", new MemoryStream([1, 2, 3]) { Position = 3 }, localizer, verifyPersistedContentLength: true);
        // A second save under the same name with overrideExisting false does not throw and leaves
        // the first content in place, as the read below shows.
        await container.SaveAndVerifyAsync("a", new MemoryStream([9]), localizer, overrideExisting: false);
        await using (var stored = await container.GetAndVerifyAsync("a"))
        {
            Assert.Equal([1, 2, 3], ((MemoryStream)stored).ToArray());
        }

        await container.DeleteAndVerifyAsync("a");
        Assert.False(await container.ExistsAsync("a"));
    }

    [Fact]
    public async Task Hanging_provider_times_out_and_its_work_is_cancelled()
    {
        using var application = await TestApplication.CreateAsync();
        var localizer = application.ServiceProvider.GetRequiredService<IStringLocalizer>();
        var container = new HangingBlobContainer();
        var timeout = TimeSpan.FromMilliseconds(50);

        // Save turns the timeout into a UserFriendlyException, while get and delete let the
        // OperationCanceledException through.
        await Assert.ThrowsAsync<UserFriendlyException>(() => container.SaveAndVerifyAsync("a", new MemoryStream([1]), localizer, operationTimeout: timeout));
        await Assert.ThrowsAsync<OperationCanceledException>(() => container.GetAndVerifyAsync("a", operationTimeout: timeout));
        await Assert.ThrowsAsync<OperationCanceledException>(() => container.DeleteAndVerifyAsync("a", operationTimeout: timeout));
        // All three recorded tokens are cancelled, so the timeout reached the provider instead of
        // only abandoning the wait.
        Assert.Equal(3, container.Tokens.Count(token => token.IsCancellationRequested));
    }

    [Fact]
    public async Task Repository_helper_reads_tracked_or_not_and_projects()
    {
        using var application = await TestApplication.CreateAsync();
        // Seeding in its own scope keeps the inserted roles out of the read scope's change
        // tracker, which the Detached checks below depend on.
        using (var seed = application.ServiceProvider.CreateScope())
        {
            var roles = seed.ServiceProvider.GetRequiredService<IIdentityRoleRepository>();
            await roles.InsertAsync(new IdentityRole(Guid.NewGuid(), "admin"));
            await roles.InsertAsync(new IdentityRole(Guid.NewGuid(), "auditor"));
        }

        using var scope = application.ServiceProvider.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<IIdentityRoleRepository>();
        var context = scope.ServiceProvider.GetRequiredService<IdentityDbContext>();
        // Unchanged means the entity is tracked by this scope's context; Detached means it was
        // read without tracking.
        EntityState State(object entity) => context.Entry(entity).State;

        Assert.Equal(EntityState.Unchanged, State((await repository.FindAsync(r => r.Name == "admin", asNoTracking: false))!));
        Assert.Equal(EntityState.Detached, State((await repository.FindAsync(r => r.Name == "admin", asNoTracking: true))!));
        Assert.Null(await repository.FindAsync(r => r.Name == "none", asNoTracking: true));
        Assert.Equal(EntityState.Unchanged, State(await repository.GetAsync(r => r.Name == "auditor", asNoTracking: false)));
        Assert.Equal(EntityState.Detached, State(await repository.GetAsync(r => r.Name == "auditor", asNoTracking: true)));
        await Assert.ThrowsAsync<EntityNotFoundException>(() => repository.GetAsync(r => r.Name == "none", asNoTracking: false));
        await Assert.ThrowsAsync<EntityNotFoundException>(() => repository.GetAsync(r => r.Name == "none", asNoTracking: true));
        // Both roles start with 'a', so each list has two entries and every one of them must share
        // the requested tracking state.
        Assert.Equal([EntityState.Unchanged, EntityState.Unchanged], (await repository.GetListAsync(r => r.Name.StartsWith('a'), asNoTracking: false)).Select(State));
        Assert.Equal([EntityState.Detached, EntityState.Detached], (await repository.GetListAsync(r => r.Name.StartsWith('a'), asNoTracking: true)).Select(State));

        // Projection overloads return only the selected value; NormalizedName holds the
        // upper-cased name.
        Assert.Equal("ADMIN", await repository.FindAsync(r => r.Name == "admin", r => r.NormalizedName));
        Assert.Equal("AUDITOR", await repository.GetAsync(r => r.Name == "auditor", r => r.NormalizedName));
        Assert.Equal(["admin", "auditor"], (await repository.GetListAsync(r => r.Name.StartsWith('a'), r => r.Name)).Order());
        // A projection with no asNoTracking argument returns an untracked entity, while passing
        // false returns a tracked one.
        Assert.Equal(EntityState.Detached, State(await repository.GetAsync(r => r.Name == "admin", r => r)));
        Assert.Equal(EntityState.Unchanged, State(await repository.GetAsync(r => r.Name == "admin", r => r, asNoTracking: false)));
    }
}
