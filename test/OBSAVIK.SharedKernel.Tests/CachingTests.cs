/*
 * Checks caching of CacheResponse methods across memory, distributed and hybrid stores, and the
 * ways to invalidate them: request headers handled by CacheInvalidationMiddleware, and direct
 * calls to ICacheInvalidationService. CachedNumbers returns a fresh value from a shared counter on
 * every real call, so an equal result means the cache answered and a different one means the
 * method ran again. Each test builds its own application; the web tests reach the cached methods
 * through a minimal GET route.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using OBSAVIK.AspNetCore.Middlewares;
using OBSAVIK.Caches;
using OBSAVIK.Contracts.CacheInvalidation;
using Volo.Abp.DependencyInjection;

namespace OBSAVIK;

public interface ICachedNumbers
{
    Task<int> MemoryAsync(int id);
    Task<int> DistributedAsync(int id);
    Task<int> HybridAsync(int id);
    Task<int> FixedKeyAsync(int id);
}

public class CachedNumbers : ICachedNumbers, ITransientDependency
{
    /// <summary>
    /// Shared by every instance and test; tests compare values only with each other, never with an
    /// absolute number.
    /// </summary>
    public static int Calls;

    [CacheResponse(Kind = CacheKind.Memory)]
    public Task<int> MemoryAsync(int id) => Task.FromResult(++Calls);

    [CacheResponse(Kind = CacheKind.Distributed)]
    public Task<int> DistributedAsync(int id) => Task.FromResult(++Calls);

    [CacheResponse(Kind = CacheKind.Hybrid)]
    public Task<int> HybridAsync(int id) => Task.FromResult(++Calls);

    /// <summary>
    /// A fixed key with no Kind, used to show that the key overrides one built from the arguments.
    /// </summary>
    [CacheResponse(CacheKey = "numbers-fixed")]
    public Task<int> FixedKeyAsync(int id) => Task.FromResult(++Calls);
}

public class CachingTests
{
    /// <summary>
    /// Maps a CacheKind to its method; every kind other than Memory and Distributed goes to the
    /// hybrid method.
    /// </summary>
    private static Task<int> Call(ICachedNumbers numbers, CacheKind kind, int id) => kind switch
    {
        CacheKind.Memory => numbers.MemoryAsync(id),
        CacheKind.Distributed => numbers.DistributedAsync(id),
        _ => numbers.HybridAsync(id)
    };

    [Theory]
    [InlineData(CacheKind.Memory)]
    [InlineData(CacheKind.Distributed)]
    [InlineData(CacheKind.Hybrid)]
    public async Task Repeat_call_is_served_from_cache_unless_arguments_differ_or_bypassed(CacheKind kind)
    {
        using var application = await TestApplication.CreateAsync();
        var numbers = application.ServiceProvider.GetRequiredService<ICachedNumbers>();

        var first = await Call(numbers, kind, 1);
        Assert.Equal(first, await Call(numbers, kind, 1));
        Assert.NotEqual(first, await Call(numbers, kind, 2));

        var context = new DefaultHttpContext();
        // The bypass header is read through IHttpContextAccessor, so the test plants a fake
        // HttpContext; the call with id 1 then runs the method again instead of returning the
        // cached value.
        context.Request.Headers["X-Bypass-Cache"] = "true";
        application.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
        Assert.NotEqual(first, await Call(numbers, kind, 1));
    }

    private static async Task<WebApplication> StartWebAsync()
    {
        return await TestApplication.StartWebAsync(app =>
        {
            app.UseMiddleware<CacheInvalidationMiddleware>();
            // Route values bind kind by enum name, for example "Memory", and id as an int, then
            // call the cached method.
            app.MapGet("/{kind}/{id}", (CacheKind kind, int id, ICachedNumbers numbers) => Call(numbers, kind, id));
        });
    }

    private static async Task<string> GetAsync(WebApplication app, string path, params (string Name, string Value)[] headers)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        foreach (var (name, value) in headers)
        {
            request.Headers.Add(name, value);
        }

        var response = await app.GetTestClient().SendAsync(request);
        // Throws on a non-success status so a failing route fails the test instead of its error
        // body being compared.
        return await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task Invalidation_header_removes_matching_entry_after_the_response()
    {
        await using var app = await StartWebAsync();
        var cached = await GetAsync(app, "/Memory/1");
        var other = await GetAsync(app, "/Memory/2");

        // The request that carries the header still gets the cached value because removal happens
        // after the response; the next call for id 1 recomputes, while id 2 keeps its entry.
        Assert.Equal(cached, await GetAsync(app, "/Memory/1", ("X-Invalidate-Cache-Pattern", "*MemoryAsync:id=1")));
        Assert.NotEqual(cached, await GetAsync(app, "/Memory/1"));
        Assert.Equal(other, await GetAsync(app, "/Memory/2"));
    }

    [Fact]
    public async Task Kind_header_filters_the_kinds_and_an_unparsable_one_means_all()
    {
        await using var app = await StartWebAsync();
        var memory = await GetAsync(app, "/Memory/1");
        var hybrid = await GetAsync(app, "/Hybrid/1");

        // Invalidation by entity name with the lower-case kind "memory" clears only memory
        // entries, so the hybrid value survives.
        await GetAsync(app, "/Memory/9", ("X-Invalidate-Cache-Entity", nameof(CachedNumbers)), ("X-Invalidate-Cache-Kind", "memory"));
        var memoryAgain = await GetAsync(app, "/Memory/1");
        Assert.NotEqual(memory, memoryAgain);
        Assert.Equal(hybrid, await GetAsync(app, "/Hybrid/1"));

        // A kind that does not parse widens invalidation to every kind, so both the memory and
        // hybrid entries are recomputed.
        await GetAsync(app, "/Memory/9", ("X-Invalidate-Cache-Entity", nameof(CachedNumbers)), ("X-Invalidate-Cache-Kind", "nope"));
        Assert.NotEqual(memoryAgain, await GetAsync(app, "/Memory/1"));
        Assert.NotEqual(hybrid, await GetAsync(app, "/Hybrid/1"));
    }

    [Fact]
    public async Task InvalidateAllAsync_clears_every_kind()
    {
        using var application = await TestApplication.CreateAsync();
        var numbers = application.ServiceProvider.GetRequiredService<ICachedNumbers>();
        var kinds = Enum.GetValues<CacheKind>();
        var before = new List<int>();
        foreach (var kind in kinds)
        {
            before.Add(await Call(numbers, kind, 1));
        }

        // Every kind was filled for id 1 just before this call, and each must recompute
        // afterwards.
        var result = await application.ServiceProvider.GetRequiredService<ICacheInvalidationService>().InvalidateAllAsync();

        Assert.True(result.Succeeded);
        for (var i = 0; i < kinds.Length; i++)
        {
            Assert.NotEqual(before[i], await Call(numbers, kinds[i], 1));
        }
    }

    [Fact]
    public async Task Unknown_entity_type_name_removes_nothing_and_does_not_succeed()
    {
        using var application = await TestApplication.CreateAsync();
        var numbers = application.ServiceProvider.GetRequiredService<ICachedNumbers>();
        var cached = await numbers.MemoryAsync(1);

        var result = await application.ServiceProvider.GetRequiredService<ICacheInvalidationService>()
            .InvalidateByEntityTypeNameAsync("NoSuchEntityType");

        // An unknown type name reports failure with zero removals and leaves the existing entry in
        // place.
        Assert.False(result.Succeeded);
        Assert.Equal(0, result.RemovedCount);
        Assert.Equal(cached, await numbers.MemoryAsync(1));
    }

    [Fact]
    public async Task CacheKey_on_the_attribute_wins_over_the_generator()
    {
        using var application = await TestApplication.CreateAsync();
        var numbers = application.ServiceProvider.GetRequiredService<ICachedNumbers>();
        var cached = await numbers.FixedKeyAsync(1);

        // Different arguments return the same value because both calls share the key
        // "numbers-fixed".
        Assert.Equal(cached, await numbers.FixedKeyAsync(2));
        var result = await application.ServiceProvider.GetRequiredService<ICacheInvalidationService>()
            .InvalidateByPatternAsync("numbers-fixed", CacheKind.Memory);
        // Exactly one memory entry is removed, which shows it was stored under that literal key.
        Assert.Equal(1, result.RemovedCount);
    }
}
