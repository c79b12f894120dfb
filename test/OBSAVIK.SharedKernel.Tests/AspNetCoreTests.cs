/*
 * Exercises two ASP.NET Core pieces against a test application: the exception-to-error-info
 * converter from the container, and the retry middleware that wraps each request in a unit of
 * work. The converter test calls Convert directly on three exceptions. The middleware test starts
 * an in-memory web host and records the current unit of work on each pass through the terminal
 * handler, so the list length tells how many attempts a request took.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using OBSAVIK.AspNetCore.ExceptionHandling;
using OBSAVIK.AspNetCore.Middlewares;
using Volo.Abp.ExceptionHandling;
using Volo.Abp.AspNetCore.ExceptionHandling;
using Volo.Abp.AspNetCore.Uow;
using Volo.Abp.Uow;

namespace OBSAVIK;

public class AspNetCoreTests
{
    /// <summary>
    /// An HttpRequestException that carries both status 409 and its own error code, so the test can
    /// check which of the two the converter keeps.
    /// </summary>
    private class CodedHttpRequestException() : HttpRequestException("conflict", null, HttpStatusCode.Conflict), IHasErrorCode
    {
        public string Code => "App:Conflict";
    }

    [Fact]
    public async Task Converter_takes_the_http_status_as_code_and_keeps_an_existing_code()
    {
        using var application = await TestApplication.CreateAsync();
        var converter = application.ServiceProvider.GetRequiredService<IExceptionToErrorInfoConverter>();

        Assert.IsType<OBSAVIKExceptionToErrorInfoConverter>(converter);
        // A bare status becomes the code as text, so 404 gives "404", while the coded exception
        // below keeps "App:Conflict" over its 409.
        Assert.Equal("404", converter.Convert(new HttpRequestException("gone", null, HttpStatusCode.NotFound), true).Code);
        Assert.Equal("App:Conflict", converter.Convert(new CodedHttpRequestException(), true).Code);
        // With neither a status nor IHasErrorCode, the code stays null.
        Assert.Null(converter.Convert(new HttpRequestException("down"), true).Code);
    }

    [Fact]
    public async Task Retry_middleware_runs_a_conflicting_request_again_and_skips_ignored_urls()
    {
        // Counts only requests to paths other than /written; the first of them throws a
        // concurrency conflict so the middleware has something to retry.
        var attempts = 0;
        var units = new List<IUnitOfWork?>();
        await using var app = await TestApplication.StartWebAsync(app =>
        {
            app.UseMiddleware<OBSAVIKRetryPolicyUnitOfWorkMiddleware>();
            app.Run(async context =>
            {
                units.Add(context.RequestServices.GetRequiredService<IUnitOfWorkManager>().Current);
                // The body is read again on each attempt, and the expected "ok 7" shows that the
                // retried attempt still saw the full " 7".
                var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                if (context.Request.Path == "/written")
                {
                    await context.Response.WriteAsync("partial");
                    throw new DbUpdateConcurrencyException();
                }

                if (++attempts == 1)
                {
                    throw new DbUpdateConcurrencyException();
                }

                await context.Response.WriteAsync("ok" + body);
            });
        }, services => services.Configure<AbpAspNetCoreUnitOfWorkOptions>(options => options.IgnoredUrls.Add("/health")));
        var client = app.GetTestClient();

        Assert.Equal("ok 7", await (await client.PostAsync("/orders", new StringContent(" 7"))).Content.ReadAsStringAsync());
        // Two passes: the failed attempt's unit of work is left incomplete and the retry's is
        // completed.
        Assert.Equal([false, true], units.Select(unit => unit!.IsCompleted));

        units.Clear();
        // The ignored URL "/health" still matches "/HEALTH/live", so the match ignores case and
        // covers longer paths, and no unit of work is opened at all.
        Assert.Equal("ok", await client.GetStringAsync("/HEALTH/live"));
        Assert.Null(Assert.Single(units));

        // A conflict after the response has started is not run again.
        units.Clear();
        await Assert.ThrowsAnyAsync<Exception>(() => client.GetStringAsync("/written"));
        // A single recorded unit means the handler ran once.
        Assert.Single(units);
    }
}
