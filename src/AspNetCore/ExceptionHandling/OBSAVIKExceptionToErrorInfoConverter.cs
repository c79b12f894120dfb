/*
 * Extends ABP's default exception-to-error-info conversion so that an HttpRequestException
 * carrying an HTTP status gets that status as its error code. The base conversion runs first. The
 * status is written only when the base left Code null, empty or whitespace, so any code the base
 * set is kept.
 */
using Volo.Abp.AspNetCore.ExceptionHandling;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Localization;
using Volo.Abp.ExceptionHandling.Localization;
using Volo.Abp.Http;
using System;
using System.Net.Http;

namespace OBSAVIK.AspNetCore.ExceptionHandling;

public class OBSAVIKExceptionToErrorInfoConverter : DefaultExceptionToErrorInfoConverter
{
    public OBSAVIKExceptionToErrorInfoConverter(
        IOptions<Volo.Abp.Localization.ExceptionHandling.AbpExceptionLocalizationOptions> localizationOptions,
        IStringLocalizerFactory stringLocalizerFactory,
        IStringLocalizer<AbpExceptionHandlingResource> stringLocalizer,
        IServiceProvider serviceProvider)
        : base(localizationOptions, stringLocalizerFactory, stringLocalizer, serviceProvider)
    {
    }

    protected override RemoteServiceErrorInfo CreateDetailedErrorInfoFromException(Exception exception, bool sendStackTraceToClients)
    {
        var remoteServiceErrorInfo = base.CreateDetailedErrorInfoFromException(exception, sendStackTraceToClients);

        // Set Code from HTTP status code if available and not already set
        if (string.IsNullOrWhiteSpace(remoteServiceErrorInfo.Code))
        {
            // Check if exception is HttpRequestException with StatusCode
            if (exception is HttpRequestException httpRequestException)
            {
                if (httpRequestException.StatusCode.HasValue)
                {
                    // For example, a HttpRequestException with StatusCode 404 and no base code
                    // yields Code "404". One with no StatusCode, as when no response arrived,
                    // leaves Code empty.
                    remoteServiceErrorInfo.Code = ((int)httpRequestException.StatusCode.Value).ToString();
                }
            }
        }

        return remoteServiceErrorInfo;
    }
}
