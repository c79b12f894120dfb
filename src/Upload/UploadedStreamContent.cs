using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using OBSAVIK.Exceptions;
using OBSAVIK.Localizations;
using Volo.Abp.Content;

namespace OBSAVIK.Upload;

/// <summary>
/// An uploaded file held in memory, which can check itself before it is read.
/// </summary>
public class UploadedStreamContent(Stream stream, string? fileName, string contentType, long? contentLength, bool leaveOpen)
    : RemoteStreamContent(stream, fileName, contentType, contentLength, leaveOpen)
{
    /// <summary>
    /// Throws BadRequestUserFriendlyException for an empty file or a content type outside the list.
    /// </summary>
    public virtual Task ThrowExceptionIfNotValidAsync(IServiceProvider serviceProvider, string[] allowedContentTypes, CancellationToken cancellationToken = default)
    {
        var localizer = serviceProvider.GetRequiredService<IStringLocalizer>();
        if (GetStream().Length == 0)
        {
            throw new BadRequestUserFriendlyException(localizer.GetStringOrDefault("Upload:FileEmpty", "The uploaded file is empty."));
        }

        if (!allowedContentTypes.Contains(ContentType, StringComparer.OrdinalIgnoreCase))
        {
            throw new BadRequestUserFriendlyException(localizer.GetStringOrDefault("Upload:ContentTypeNotAllowed", "The uploaded file type is not allowed."));
        }

        return Task.CompletedTask;
    }
}
