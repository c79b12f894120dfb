/*
 * Runs each request inside an ABP unit of work and reruns the whole request under a keyed Polly
 * retry policy. On every try the middleware rewinds the buffered body, reserves the action unit of
 * work, runs the rest of the pipeline and completes the unit of work. The injected policy decides
 * which exceptions cause a retry and how many tries are made. A DbUpdateConcurrencyException
 * raised after the response has started is captured instead of retried, and it is rethrown once
 * the policy returns.
 */
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Polly;
using Polly.Retry;
using Volo.Abp.AspNetCore.Middleware;
using Volo.Abp.Threading;
using Volo.Abp.Uow;

namespace OBSAVIK.AspNetCore.Middlewares;

public class OBSAVIKRetryPolicyUnitOfWorkMiddleware : AbpMiddlewareBase
{
    private readonly AsyncRetryPolicy _retryPolicy;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly ICancellationTokenProvider _cancellationTokenProvider;
    /// <summary>
    /// Its IgnoredUrls list of path prefixes marks requests that run without a unit of work.
    /// </summary>
    private readonly Volo.Abp.AspNetCore.Uow.AbpAspNetCoreUnitOfWorkOptions _options;

    public OBSAVIKRetryPolicyUnitOfWorkMiddleware(
        [FromKeyedServices(OBSAVIKSharedKernelModule.UowRetryPolicyKey)] AsyncRetryPolicy retryPolicy,
        IUnitOfWorkManager unitOfWorkManager,
        IOptions<Volo.Abp.AspNetCore.Uow.AbpAspNetCoreUnitOfWorkOptions> options,
        ICancellationTokenProvider cancellationTokenProvider
    )
    {
        _retryPolicy = retryPolicy;
        _unitOfWorkManager = unitOfWorkManager;
        _cancellationTokenProvider = cancellationTokenProvider;
        _options = options.Value;
    }

    public override async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        // A retry reads the request again, so its body is buffered and rewound for every try.
        context.Request.EnableBuffering();
        // Holds a concurrency conflict caught inside the retried delegate. Because the exception
        // is stored rather than thrown, the delegate ends normally and the policy does not retry
        // it.
        ExceptionDispatchInfo? conflictAfterResponseStarted = null;
        await _retryPolicy.ExecuteAsync(async () =>
        {
            context.Request.Body.Position = 0;
            try
            {
                // Skipped and ignored requests still pass through the retry policy, but they run
                // without a reserved unit of work.
                if (await ShouldSkipAsync(context, next) || IsIgnoredUrl(context))
                {
                    await next(context);
                    return;
                }

                // The reservation name is the one ABP's action unit of work looks for, so the
                // action begins on this reserved unit. If anything throws before CompleteAsync,
                // the using disposes the unit without completing it.
                using var uow = _unitOfWorkManager.Reserve("_AbpActionUnitOfWork");
                await next(context);
                // If completing throws, for example on a concurrency conflict while saving, the
                // exception leaves the delegate. The policy may then rerun the whole request with
                // a fresh unit of work, unless the response has already started.
                await uow.CompleteAsync(
                    _cancellationTokenProvider.Token
                );
            }
            // A response that has started cannot be written again, so that conflict is not retried.
            catch (DbUpdateConcurrencyException ex) when (context.Response.HasStarted)
            {
                conflictAfterResponseStarted = ExceptionDispatchInfo.Capture(ex);
            }
        });
        // Rethrows the captured conflict after the policy has returned, keeping its original stack
        // trace.
        conflictAfterResponseStarted?.Throw();
    }

    private bool IsIgnoredUrl(HttpContext context)
    {
        // Prefixes match without regard to case, so an entry "/api/health" also covers
        // "/API/Health/live". A null path is never treated as ignored.
        return context.Request.Path.Value != null &&
               _options.IgnoredUrls.Any(x => context.Request.Path.Value.StartsWith(x,
                   System.StringComparison.OrdinalIgnoreCase));
    }

    protected override async Task<bool> ShouldSkipAsync(HttpContext context, RequestDelegate next)
    {
        // Skip for Blazor Server component/render pipeline requests
        // Blazor endpoints always have RootComponentMetadata
        var endpoint = context.GetEndpoint();
        // Every other request falls through to ABP's base skip rules.
        if (endpoint?.Metadata.GetMetadata<Microsoft.AspNetCore.Components.Endpoints.RootComponentMetadata>() != null)
        {
            return true;
        }

        return await base.ShouldSkipAsync(context, next);
    }
}
