using Microsoft.AspNetCore.Http;
using Volo.Abp;
using Volo.Abp.ExceptionHandling;

namespace OBSAVIK.Exceptions;

/// <summary>
/// A user-friendly error that answers HTTP 400 Bad Request.
/// </summary>
public class BadRequestUserFriendlyException(string message) : UserFriendlyException(message), IHasHttpStatusCode
{
    public int HttpStatusCode => StatusCodes.Status400BadRequest;
}
