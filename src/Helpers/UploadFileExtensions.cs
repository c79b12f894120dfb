/*
 * Copies an uploaded remote stream into a new in-memory stream and wraps that copy, with the
 * original file name, content type and length, in an UploadedStreamContent.
 */
using System;
using System.Collections.Generic;
using OBSAVIK.Upload;
using Volo.Abp.Content;

namespace OBSAVIK.Helpers
{
    public static class UploadFileExtensions
    {
        public static UploadedStreamContent ToUploadedStreamContent(this IRemoteStreamContent remoteStreamContent)
        {
            ArgumentNullException.ThrowIfNull(remoteStreamContent);

            var sourceStream = remoteStreamContent.GetStream();
            sourceStream.Seek(0, System.IO.SeekOrigin.Begin);

            // A null or non-positive ContentLength gives zero, so the buffer grows as needed; a
            // length of 2048 presizes it to 2048 bytes.
            var initialCapacity = remoteStreamContent.ContentLength > 0
                ? (int)remoteStreamContent.ContentLength.Value
                : 0;

            var memoryStream = initialCapacity > 0
                ? new System.IO.MemoryStream(initialCapacity)
                : new System.IO.MemoryStream();

            sourceStream.CopyTo(memoryStream);
            // Both streams are rewound after copying, so the copy is read from its start and the
            // source can be read again.
            memoryStream.Position = 0;
            sourceStream.Position = 0;

            return new UploadedStreamContent(
                memoryStream,
                remoteStreamContent.FileName,
                remoteStreamContent.ContentType,
                remoteStreamContent.ContentLength,
                leaveOpen: true
            );
        }
    }
}
