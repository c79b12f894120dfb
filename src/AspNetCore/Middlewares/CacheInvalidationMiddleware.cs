/*
 * ASP.NET Core middleware that invalidates caches after the rest of the pipeline has produced its
 * response, as requested through headers. It reads a pattern, an entity type name and an optional
 * cache kind from the request headers. It passes them to the ICacheInvalidationService resolved
 * per request through InvokeAsync's parameters. Errors from invalidation are logged and not
 * thrown, so a failed invalidation does not fail the request.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OBSAVIK.Caches;
using OBSAVIK.Constants;
using OBSAVIK.Contracts.CacheInvalidation;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace OBSAVIK.AspNetCore.Middlewares;

public class CacheInvalidationMiddleware
{
    private readonly ILogger<CacheInvalidationMiddleware> _logger;
    private readonly RequestDelegate _next;

    public CacheInvalidationMiddleware(ILogger<CacheInvalidationMiddleware> logger, RequestDelegate next)
    {
        _logger = logger;
        _next = next;
    }

    public async Task InvokeAsync(
        HttpContext context,
        ICacheInvalidationService svc)
    {
        // The rest of the pipeline runs first. If it throws, no invalidation is attempted.
        await _next(context);

        // Only the first value of each header is used.
        string? cachePattern = context.Request.Headers[HeaderNames.InvalidateCachePattern].FirstOrDefault();
        string? cacheEntity = context.Request.Headers[HeaderNames.InvalidateCacheEntity].FirstOrDefault();
        string? cacheKindStr = context.Request.Headers[HeaderNames.InvalidateCacheKind].FirstOrDefault();
        
        if (string.IsNullOrWhiteSpace(cachePattern) && string.IsNullOrWhiteSpace(cacheEntity))
        {
            return;
        }

        // Determine cache kind filter
        CacheKind? kind = null;
        // The kind is parsed without regard to case, and numeric text is accepted too, so "1"
        // gives Distributed. A missing or unrecognised value leaves kind null, which is logged as
        // "All".
        if (!string.IsNullOrWhiteSpace(cacheKindStr) && Enum.TryParse(cacheKindStr, true, out CacheKind parsedKind))
        {
            kind = parsedKind;
        }

        // When both headers are present, entity invalidation runs before pattern invalidation.
        // Because CancellationToken.None is passed, a client disconnect does not cancel these
        // calls.
        try
        {
            // Invalidate by entity type name
            if (!string.IsNullOrWhiteSpace(cacheEntity))
            {
                await svc.InvalidateByEntityTypeNameAsync(cacheEntity, kind, CancellationToken.None);
            }
            
            // Invalidate by pattern
            if (!string.IsNullOrWhiteSpace(cachePattern))
            {
                CacheInvalidationLogs.CacheInvalidationMiddlewareTriggered(_logger, cachePattern, kind?.ToString() ?? "All");
                await svc.InvalidateByPatternAsync(cachePattern, kind, CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            // If entity invalidation throws, pattern invalidation is skipped. The exception is
            // logged and swallowed.
            CacheInvalidationLogs.CacheInvalidationMiddlewareError(_logger, ex);
        }
    }
}
