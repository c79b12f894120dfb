/*
 * Contract for Excel import covering three tasks: validating an uploaded workbook against one or
 * more sheet descriptions, importing from a stream, and producing a template workbook. Each
 * operation comes as a pair of overloads, one without and one with a CancellationToken. The import
 * overloads let callers choose the job args type, which must derive from ExcelImportJobArgs and
 * have a parameterless constructor. Callers may also choose the response type. The optional
 * jobArgsAction receives an args instance to fill in.
 */
using System.Threading;
using System.Threading.Tasks;
using OBSAVIK.Contracts.BackgroundJobs;
using Microsoft.AspNetCore.Http;
using MiniExcelLibs;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;
using System.IO;
using System;



namespace OBSAVIK.Contracts.Excels;


public interface IExcelService
{
        // Validate (no generic) – MiniExcel-backed
        Task<Stream> ValidateExcelAsync(
            IRemoteStreamContent? file,
            params IExcelImportDto[] excelImportDtos);

        /// <summary>
        /// A params array must be the last parameter, so the overload that takes a
        /// CancellationToken takes a plain array instead.
        /// </summary>
        Task<Stream> ValidateExcelAsync(
            IRemoteStreamContent? file,
            IExcelImportDto[] excelImportDtos,
            CancellationToken cancellationToken);

        // Import – single response type
        Task<ExcelImportResponseDto> ImportFromExcelAsync(
            Stream stream,
            Action<ExcelImportJobArgs>? jobArgsAction = null);

        Task<ExcelImportResponseDto> ImportFromExcelAsync(
            Stream stream,
            Action<ExcelImportJobArgs>? jobArgsAction,
            CancellationToken cancellationToken);

        /// <summary>
        /// The new() constraint lets the implementation create the args instance itself before
        /// passing it to jobArgsAction.
        /// </summary>
        Task<ExcelImportResponseDto> ImportFromExcelAsync<TExcelImportJobArgs>(
            Stream stream,
            Action<TExcelImportJobArgs>? jobArgsAction = null)
            where TExcelImportJobArgs : ExcelImportJobArgs, new();

        Task<ExcelImportResponseDto> ImportFromExcelAsync<TExcelImportJobArgs>(
            Stream stream,
            Action<TExcelImportJobArgs>? jobArgsAction,
            CancellationToken cancellationToken)
            where TExcelImportJobArgs : ExcelImportJobArgs, new();

        // Import – custom response type
        Task<TExcelImportResponseDto> ImportFromExcelAsync<TExcelImportResponseDto, TExcelImportJobArgs>(
            Stream stream,
            Action<TExcelImportJobArgs>? jobArgsAction = null)
            where TExcelImportResponseDto : ExcelImportResponseDto, new()
            where TExcelImportJobArgs : ExcelImportJobArgs, new();

        Task<TExcelImportResponseDto> ImportFromExcelAsync<TExcelImportResponseDto, TExcelImportJobArgs>(
            Stream stream,
            Action<TExcelImportJobArgs>? jobArgsAction,
            CancellationToken cancellationToken)
            where TExcelImportResponseDto : ExcelImportResponseDto, new()
            where TExcelImportJobArgs : ExcelImportJobArgs, new();

        // Template
        Task<IRemoteStreamContent> GetImportTemplateAsync(params IExcelImportDto[] excelImportDtos);
        Task<IRemoteStreamContent> GetImportTemplateAsync(IExcelImportDto[] excelImportDtos, CancellationToken cancellationToken);
    
}
