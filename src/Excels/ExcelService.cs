/*
 * Checks an uploaded Excel workbook, stores it as a blob, queues a background import job for it,
 * and builds downloadable import templates. ValidateExcelAsync checks the file type, then confirms
 * that each requested sheet exists and has the required header cells, and returns the same stream
 * it read. ImportFromExcelAsync rewinds that stream, saves a copy under a newly generated id, and
 * sends job arguments holding that id and the current user to the background jobs service when one
 * is registered. Overloads without a token pass CancellationToken.None, and every import overload
 * ends in the two-type-parameter version.
 */
using System.IO;
using Microsoft.AspNetCore.Http;
using MiniExcelLibs;
using Microsoft.Extensions.Localization;
using OBSAVIK.Exceptions;
using Volo.Abp.Content;
using OBSAVIK.Upload;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using Volo.Abp.Guids;
using Microsoft.Extensions.Logging;
using Volo.Abp.BlobStoring;
using Volo.Abp.Users;
using System.Threading.Tasks;
using OBSAVIK.Contracts.Excels;
using OBSAVIK.Logging;
using OBSAVIK.Contracts.BackgroundJobs;
using System.Linq;
using System.Threading;
using MiniExcelLibs.OpenXml;
using OBSAVIK.Localizations;
using OBSAVIK.Helpers;
using OBSAVIK.Constants;

namespace OBSAVIK.Excels;

/// <summary>
/// TAttachmentFileContainer picks the blob container that uploaded workbooks are saved into.
/// </summary>
public class ExcelService<TAttachmentFileContainer>(IServiceProvider serviceProvider, IStringLocalizer localizer, ILogger<ExcelService<TAttachmentFileContainer>> logger) : IExcelService where TAttachmentFileContainer : class
{
    private readonly IServiceProvider ServiceProvider = serviceProvider;
    private readonly IStringLocalizer L = localizer;
    private readonly ILogger<ExcelService<TAttachmentFileContainer>> Logger = logger;

    public virtual async Task<Stream> ValidateExcelAsync(IRemoteStreamContent file, params IExcelImportDto[] excelImportDtos)
    {
        return await ValidateExcelAsync(file, excelImportDtos, CancellationToken.None);
    }
    public virtual async Task<Stream> ValidateExcelAsync(IRemoteStreamContent file, IExcelImportDto[] excelImportDtos, CancellationToken cancellationToken)
    {
        if (file == null)
        {
            throw new BadRequestUserFriendlyException(L.GetStringOrDefault(LocalizationKeys.ImportFromExcelFileRequired, "Excel file is required for import."));
        }
        var uploadedFile = file.ToUploadedStreamContent();
        // The MIME type is checked against the legacy and modern Excel types before any sheet
        // parsing is attempted.
        await uploadedFile.ThrowExceptionIfNotValidAsync(
            ServiceProvider,
            [MimeTypes.ExcelLegacy, MimeTypes.ExcelModern],
            cancellationToken);

        // This one stream is queried once per sheet and then returned, so its position is wherever
        // the last query left it; the import method resets it to zero before copying.
        Stream stream = file.GetStream();
        List<string> sheets = MiniExcel.GetSheetNames(stream);
        // Sheets are checked in array order and the first failure throws; an empty array skips the
        // checks entirely.
        foreach (IExcelImportDto excelImportDto in excelImportDtos)
        {
            await ValidateSheetNameAsync(stream, sheets, excelImportDto.SheetName, excelImportDto.RequiredColumns, L, cancellationToken);
        }

        return stream;
    }
    public virtual Task<ExcelImportResponseDto> ImportFromExcelAsync(Stream stream, Action<ExcelImportJobArgs>? jobArgsAction = null)
    {
        return ImportFromExcelAsync(stream, jobArgsAction, CancellationToken.None);
    }
    public virtual Task<ExcelImportResponseDto> ImportFromExcelAsync(Stream stream, Action<ExcelImportJobArgs>? jobArgsAction, CancellationToken cancellationToken)
    {
        return ImportFromExcelAsync<ExcelImportResponseDto, ExcelImportJobArgs>(stream, jobArgsAction, cancellationToken);
    }
    public virtual Task<ExcelImportResponseDto> ImportFromExcelAsync<TExcelImportJobArgs>(Stream stream, Action<TExcelImportJobArgs>? jobArgsAction = null)
        where TExcelImportJobArgs : ExcelImportJobArgs, new()
    {
        return ImportFromExcelAsync(stream, jobArgsAction, CancellationToken.None);
    }
    public virtual Task<ExcelImportResponseDto> ImportFromExcelAsync<TExcelImportJobArgs>(Stream stream, Action<TExcelImportJobArgs>? jobArgsAction, CancellationToken cancellationToken)
        where TExcelImportJobArgs : ExcelImportJobArgs, new()
    {
        return ImportFromExcelAsync<ExcelImportResponseDto, TExcelImportJobArgs>(stream, jobArgsAction, cancellationToken);
    }
    public virtual Task<TExcelImportResponseDto> ImportFromExcelAsync<TExcelImportResponseDto, TExcelImportJobArgs>(Stream stream, Action<TExcelImportJobArgs>? jobArgsAction = null)
        where TExcelImportResponseDto : ExcelImportResponseDto, new()
        where TExcelImportJobArgs : ExcelImportJobArgs, new()
    {
        return ImportFromExcelAsync<TExcelImportResponseDto, TExcelImportJobArgs>(stream, jobArgsAction, CancellationToken.None);
    }
    public virtual async Task<TExcelImportResponseDto> ImportFromExcelAsync<TExcelImportResponseDto, TExcelImportJobArgs>(Stream stream, Action<TExcelImportJobArgs>? jobArgsAction, CancellationToken cancellationToken)
        where TExcelImportResponseDto : ExcelImportResponseDto, new()
        where TExcelImportJobArgs : ExcelImportJobArgs, new()
    {
        // The id becomes the blob name in "N" format (32 hex digits, no hyphens) and is also
        // passed as FileId so the job can find the stored file.
        var fileId = ServiceProvider.GetRequiredService<IGuidGenerator>().Create();

        // Rewinding is required because validation has already read the stream, so the stream must
        // be seekable.
        stream.Position = 0;
        // The copy is made into a memory stream so the blob save reads from offset zero; it is
        // disposed when the method returns.
        using var blobStream = new MemoryStream();
        await stream.CopyToAsync(blobStream, cancellationToken);
        blobStream.Position = 0;

        await ServiceProvider.GetRequiredService<IBlobContainer<TAttachmentFileContainer>>()
            .SaveAsync(fileId.ToString("N"), blobStream, cancellationToken: cancellationToken);

        var currentUser = ServiceProvider.GetRequiredService<ICurrentUser>();
        var jobArgs = new TExcelImportJobArgs()
        {
            FileId = fileId,
        };
        // An unauthenticated caller gets Guid.Empty, and a user with no roles gets an empty Role.
        jobArgs.UserId = currentUser.Id ?? Guid.Empty;
        jobArgs.Role = currentUser.Roles.Length > 0 ? currentUser.Roles.First() : string.Empty;
        // The callback runs after the defaults are set, so it can add fields or overwrite FileId,
        // UserId and Role.
        jobArgsAction?.Invoke(jobArgs);
        string processId;
        // The jobs service is optional: without it the file is still stored, no job is queued, and
        // the caller gets the NotProcessable id.
        if (ServiceProvider.GetService<IAAUBackgroundJobsService>() != null)
        {
            // WaitAsync only stops this method from waiting when the token is cancelled; the
            // enqueue call itself is not given the token.
            var response = await ServiceProvider.GetRequiredService<IAAUBackgroundJobsService>().ExecuteAbpAsync(
            jobArgs).WaitAsync(cancellationToken).ConfigureAwait(false);
            processId = response.ProcessId;
            Logger.ExcelImportJobEnqueued(typeof(TExcelImportJobArgs).Name, processId);
        }
        else
        {
            processId = BackgroundJobConstants.NotProcessable;
            Logger.BackgroundJobsServiceNotRegistered();
        }

        return new TExcelImportResponseDto()
        {
            ProcessId = processId,
            Message = L.GetStringOrDefault(LocalizationKeys.ImportFromExcelJobEnqueued, "Excel import job has been enqueued for processing."),
        };
    }
    public virtual Task<IRemoteStreamContent> GetImportTemplateAsync(params IExcelImportDto[] excelImportDtos)
    {
        return GetImportTemplateAsync(excelImportDtos, CancellationToken.None);
    }
    public virtual async Task<IRemoteStreamContent> GetImportTemplateAsync(IExcelImportDto[] excelImportDtos, CancellationToken cancellationToken)
    {
        // Keys are sheet names, so two DTOs with the same SheetName make ToDictionary throw.
        var descriptionAndExamples = excelImportDtos.ToDictionary<IExcelImportDto, string, object>(
            excelImportDto => excelImportDto.SheetName,
            excelImportDto => excelImportDto.Example
        );

        var stream = new MemoryStream();
        var configuration = new OpenXmlConfiguration
        {
            AutoFilter = false,
            TableStyles = TableStyles.None,
        };
        // With a dictionary of sheet name to example data, MiniExcel writes one sheet per entry
        // with a header row.
        await MiniExcel.SaveAsAsync(stream, descriptionAndExamples, printHeader: true, sheetName: "Sheet1", ExcelType.XLSX, configuration: configuration, cancellationToken: cancellationToken);
        // The stream is rewound so whoever consumes the returned content reads from the start.
        stream.Seek(0, SeekOrigin.Begin);

        // The file name comes from the first DTO's type, for example ProductImportDto gives
        // "Product_ImportTemplate.xlsx"; an empty array throws here.
        var name = excelImportDtos[0].GetType().Name.Replace("ImportDto", "");
        return new RemoteStreamContent(
           stream,
            $"{name}_ImportTemplate.xlsx",
            MimeTypes.ExcelModern,
            default,
            true
        );
    }
    /// <summary>
    /// Throws a user-facing bad-request error for a missing sheet, an empty sheet, or the first
    /// required header that is not found.
    /// </summary>
    internal static async Task ValidateSheetNameAsync(Stream stream, List<string> sheets, string sheetName, List<string> expectedHeaders, IStringLocalizer L, CancellationToken cancellationToken = default)
    {
        if (!sheets.Contains(sheetName))
        {
            throw new BadRequestUserFriendlyException(L[LocalizationKeys.ImportFromExcelSheetNotFound, sheetName]);
        }

        // The stream is shared across calls, so each sheet query must begin at the start.
        stream.Position = 0;
        // Rows come back as dictionaries keyed by column letter, so the first row's values are the
        // header cell texts.
        object? firstRow = (await stream.QueryAsync(sheetName: sheetName, startCell: "A1", cancellationToken: cancellationToken)).FirstOrDefault();
        if (firstRow == null)
        {
            throw new BadRequestUserFriendlyException(L[LocalizationKeys.ImportFromExcelSheetEmpty, sheetName]);
        }

        ICollection<object> headerRow = ((IDictionary<string, object?>)firstRow).Values;
        // Headers are matched after trimming and ignoring case, so " name " satisfies "Name";
        // extra columns are allowed, and only the first missing header is reported.
        foreach (var expectedHeader in expectedHeaders.Where(expectedHeader => !headerRow.Any(x => expectedHeader.Equals(x?.ToString()?.Trim(), StringComparison.InvariantCultureIgnoreCase))))
        {
            throw new BadRequestUserFriendlyException(L[LocalizationKeys.ImportFromExcelHeaderMissing, expectedHeader, sheetName]);
        }
    }
}
