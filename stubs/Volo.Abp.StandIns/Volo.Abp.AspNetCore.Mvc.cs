// Stand-in for ABP's Volo.Abp.AspNetCore and Volo.Abp.AspNetCore.Mvc packages (with the
// Volo.Abp.ExceptionHandling and Volo.Abp.Localization types they bring), not served here: the
// controller and middleware bases, exception-to-error conversion with an MVC exception filter, and
// the options this project names. Plain code, not ABP itself.

using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Volo.Abp.AspNetCore.ExceptionHandling;
using Volo.Abp.DependencyInjection;
using Volo.Abp.ExceptionHandling;
using Volo.Abp.ExceptionHandling.Localization;
using Volo.Abp.Http;
using Volo.Abp.Localization.ExceptionHandling;
using Volo.Abp.Modularity;

namespace Volo.Abp.Http
{
    public class RemoteServiceErrorInfo(string? message = null)
    {
        public string? Code { get; set; }
        public string? Message { get; set; } = message;
    }
}

namespace Volo.Abp.Localization.ExceptionHandling
{
    public class AbpExceptionLocalizationOptions
    {
    }
}

namespace Volo.Abp.ExceptionHandling.Localization
{
    public class AbpExceptionHandlingResource
    {
    }
}

namespace Volo.Abp.AspNetCore.ExceptionHandling
{
    public interface IExceptionToErrorInfoConverter
    {
        RemoteServiceErrorInfo Convert(Exception exception, bool sendExceptionDetailsToClients = false, bool sendStackTraceToClients = false);
    }

    /// <summary>
    /// With details, the exception's own message and code; without, the
    /// message of a user-friendly or HTTP-coded exception, and a generic one for anything else.
    /// </summary>
    public class DefaultExceptionToErrorInfoConverter(
        IOptions<AbpExceptionLocalizationOptions> localizationOptions,
        IStringLocalizerFactory stringLocalizerFactory,
        IStringLocalizer<AbpExceptionHandlingResource> stringLocalizer,
        IServiceProvider serviceProvider) : IExceptionToErrorInfoConverter, ITransientDependency
    {
        /// <summary>
        /// Nothing is localized and no validation errors are added in this stub, which ignores its
        /// localizer arguments; ABP's converter localizes messages through its exception
        /// localization options.
        /// </summary>
        public virtual RemoteServiceErrorInfo Convert(Exception exception, bool sendExceptionDetailsToClients = false, bool sendStackTraceToClients = false)
        {
            if (sendExceptionDetailsToClients)
            {
                return CreateDetailedErrorInfoFromException(exception, sendStackTraceToClients);
            }

            return exception is UserFriendlyException or IHasHttpStatusCode
                ? new RemoteServiceErrorInfo(exception.Message) { Code = (exception as IHasErrorCode)?.Code }
                : new RemoteServiceErrorInfo("An internal error occurred during your request!");
        }

        /// <summary>
        /// The stack-trace flag is ignored here; ABP's converter adds the stack trace to the error
        /// details when the flag is set.
        /// </summary>
        protected virtual RemoteServiceErrorInfo CreateDetailedErrorInfoFromException(Exception exception, bool sendStackTraceToClients)
        {
            return new RemoteServiceErrorInfo(exception.Message)
            {
                Code = (exception as IHasErrorCode)?.Code
            };
        }
    }

    /// <summary>Answers an action's exception with its error info, under its HTTP status code or 500.</summary>
    public class AbpExceptionFilter : IExceptionFilter
    {
        public void OnException(ExceptionContext context)
        {
            var errorInfo = context.HttpContext.RequestServices.GetRequiredService<IExceptionToErrorInfoConverter>().Convert(context.Exception);
            context.Result = new ObjectResult(new { error = errorInfo })
            {
                // Exceptions without IHasHttpStatusCode all get 500 here; ABP's filter asks its
                // status code finder, which gives, for example, 404 for entity-not-found and 400
                // for validation errors.
                StatusCode = (context.Exception as IHasHttpStatusCode)?.HttpStatusCode ?? (int)HttpStatusCode.InternalServerError
            };
            context.ExceptionHandled = true;
        }
    }
}

namespace Volo.Abp.AspNetCore.WebClientInfo
{
    public interface IWebClientInfoProvider
    {
        string? ClientIpAddress { get; }
    }

    public class HttpContextWebClientInfoProvider(IHttpContextAccessor httpContextAccessor) : IWebClientInfoProvider, ITransientDependency
    {
        public string? ClientIpAddress => httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString();
    }
}

namespace Volo.Abp.AspNetCore.Uow
{
    public class AbpAspNetCoreUnitOfWorkOptions
    {
        public List<string> IgnoredUrls { get; } = [];
    }
}

namespace Volo.Abp.AspNetCore.Middleware
{
    public abstract class AbpMiddlewareBase : IMiddleware, ITransientDependency
    {
        protected virtual Task<bool> ShouldSkipAsync(HttpContext context, RequestDelegate next) => Task.FromResult(false);

        public abstract Task InvokeAsync(HttpContext context, RequestDelegate next);
    }
}

namespace Volo.Abp.AspNetCore.Mvc
{
    public abstract class AbpControllerBase : ControllerBase
    {
    }

    /// <summary>HTTP context access, localization, and MVC with the stand-ins' controllers and exception filter.</summary>
    public class AbpAspNetCoreMvcModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddHttpContextAccessor();
            context.Services.AddLocalization();
            context.Services.AddControllers(options => options.Filters.Add<AbpExceptionFilter>())
                .AddApplicationPart(typeof(AbpAspNetCoreMvcModule).Assembly);
        }
    }
}
