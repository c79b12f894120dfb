/*
 * Tests the Excel service: building an import template from several IExcelImportDto descriptions,
 * validating uploads against them, and starting an import. Uploads are built in memory with
 * MiniExcel from a dictionary that maps sheet names to rows. Validation either returns the stream
 * to read or throws BadRequestUserFriendlyException. Import stores the raw stream in the test blob
 * container and hands its job arguments either to a callback or to an IAAUBackgroundJobsService
 * registered in a web host.
 */
using System.Security.Claims;
using Microsoft.Extensions.DependencyInjection;
using MiniExcelLibs;
using OBSAVIK.Contracts.BackgroundJobs;
using OBSAVIK.Contracts.Excels;
using OBSAVIK.Exceptions;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.BlobStoring;
using Volo.Abp.Content;
using Volo.Abp.Security.Claims;

namespace OBSAVIK;

public class ExcelServiceTests
{
    private const string Xlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    /// <summary>
    /// Describes one sheet: its name, the columns its header must contain, and the example rows
    /// written into the template.
    /// </summary>
    public class OrderImportDto : IExcelImportDto
    {
        public string SheetName => "Orders";
        public List<string> RequiredColumns => ["Number", "Customer"];
        public object Example => new[] { new { Number = 1, Customer = "Ada" } };
    }

    public class LineImportDto : IExcelImportDto
    {
        public string SheetName => "Lines";
        public List<string> RequiredColumns => ["Product", "Quantity"];
        public object Example => new[] { new { Product = "Pen", Quantity = 2 } };
    }

    private class FakeJobsService : IAAUBackgroundJobsService
    {
        public object? Args { get; private set; }

        public Task<BackgroundJobResponseDto> ExecuteAbpAsync<TArgs>(TArgs args, bool throwIfAlreadyQueuedOrRunning = false, BackgroundJobPriority? priority = null,
            TimeSpan? delay = null, CancellationToken cancellationToken = default) where TArgs : BackgroundJobArgs
        {
            Args = args;
            return Task.FromResult(new BackgroundJobResponseDto { ProcessId = "job-1" });
        }

        public Task<bool> IsJobQueuedOrProcessingAsync<TJob>(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<bool> IsJobQueuedOrProcessingExactAsync<TJob>(object? abpArgs = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<BackgroundJobStatusDto> GetBackgroundJobStatusAsync<TJob>(string processId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    /// <summary>
    /// Writes the sheets to a new xlsx stream and rewinds it so the reader starts at the first
    /// byte, then wraps it with the given content type and the stream's length.
    /// </summary>
    private static RemoteStreamContent Upload(Dictionary<string, object> sheets, string contentType = Xlsx)
    {
        var stream = new MemoryStream();
        stream.SaveAs(sheets);
        stream.Position = 0;
        return new RemoteStreamContent(stream, "upload.xlsx", contentType, stream.Length, false);
    }

    /// <summary>
    /// One data row whose keys are the given headers, each holding "x"; MiniExcel writes the
    /// dictionary keys as the header row.
    /// </summary>
    private static Dictionary<string, object>[] Rows(params string[] headers) => [headers.ToDictionary(h => h, object (h) => "x")];

    [Fact]
    public async Task Template_of_two_dtos_passes_its_own_validation()
    {
        using var application = await TestApplication.CreateAsync();
        var excelService = application.ServiceProvider.GetRequiredService<IExcelService>();
        IExcelImportDto[] dtos = [new OrderImportDto(), new LineImportDto()];

        var template = await excelService.GetImportTemplateAsync(dtos);
        // The test expects this file name for the Orders and Lines DTOs, given in that order.
        Assert.Equal("Order_ImportTemplate.xlsx", template.FileName);

        // The generated template is fed back into validation, so the template must satisfy the
        // same sheet and column rules it was built from.
        var validated = await excelService.ValidateExcelAsync(template, dtos);
        // Sheets follow DTO order, and the Lines sheet holds the example row with Product "Pen".
        Assert.Equal(["Orders", "Lines"], MiniExcel.GetSheetNames(validated));
        Assert.Equal("Pen", MiniExcel.Query(validated, true, "Lines").Single().Product);
    }

    [Fact]
    public async Task Upload_with_every_sheet_and_header_passes_whatever_the_header_case_and_spaces()
    {
        using var application = await TestApplication.CreateAsync();
        // Headers are matched after trimming and ignoring case, so " product " and "QUANTITY"
        // satisfy the Lines columns; the extra "Note" column is allowed, and the sheets appear in
        // the opposite order to the DTOs.
        var upload = Upload(new() { ["Lines"] = Rows(" product ", "QUANTITY", "Note"), ["Orders"] = Rows("Number", "Customer") });

        var validated = await application.ServiceProvider.GetRequiredService<IExcelService>()
            .ValidateExcelAsync(upload, new OrderImportDto(), new LineImportDto());

        // A valid upload comes back as the same stream object.
        Assert.Same(upload.GetStream(), validated);
    }

    [Fact]
    public async Task Validation_rejects_each_faulty_upload()
    {
        using var application = await TestApplication.CreateAsync();
        var excelService = application.ServiceProvider.GetRequiredService<IExcelService>();
        var orders = new Dictionary<string, object> { ["Orders"] = Rows("Number", "Customer") };
        // Each entry breaks one rule: a null file, a zero-length file, a non-xlsx content type, a
        // missing sheet, a sheet with no rows, and "Client" in place of the required "Customer".
        RemoteStreamContent?[] faulty =
        [
            null,
            new RemoteStreamContent(new MemoryStream(), "empty.xlsx", Xlsx, 0, false),
            Upload(orders, "text/csv"),
            Upload(new() { ["Other"] = Rows("Number", "Customer") }),
            Upload(new() { ["Orders"] = Array.Empty<Dictionary<string, object>>() }),
            Upload(new() { ["Orders"] = Rows("Number", "Client") }),
        ];

        foreach (var file in faulty)
        {
            await Assert.ThrowsAsync<BadRequestUserFriendlyException>(() => excelService.ValidateExcelAsync(file!, new OrderImportDto()));
        }
    }

    [Fact]
    public async Task Import_stores_the_upload_under_its_id_for_the_current_user_and_is_not_processable_without_a_jobs_service()
    {
        using var application = await TestApplication.CreateAsync();
        var services = application.ServiceProvider;
        var userId = Guid.NewGuid();
        // Sets the current principal so the job arguments carry this user id and role; disposing
        // it restores the previous principal.
        using var user = services.GetRequiredService<ICurrentPrincipalAccessor>().Change(new ClaimsPrincipal(new ClaimsIdentity(
            [new Claim(ClaimTypes.NameIdentifier, userId.ToString()), new Claim(ClaimTypes.Role, "importer")])));
        ExcelImportJobArgs? args = null;

        // The stream starts at position 2, yet three bytes are stored, so the service saves from
        // the beginning; the callback captures the job arguments.
        var response = await services.GetRequiredService<IExcelService>().ImportFromExcelAsync(new MemoryStream([1, 2, 3]) { Position = 2 }, a => args = a);

        // With no jobs service registered, the callback still receives the arguments, but the
        // response's ProcessId is "Not Processable".
        Assert.Equal("Not Processable", response.ProcessId);
        Assert.Equal((userId, "importer"), (args!.UserId, args.Role));
        // The blob name is the file id in "N" format, 32 hex digits with no hyphens.
        await using var stored = await services.GetRequiredService<IBlobContainer<TestBlobContainer>>().GetAsync(args.FileId.ToString("N"));
        Assert.Equal(3, stored.Length);
    }

    [Fact]
    public async Task Import_hands_the_job_to_the_hosts_jobs_service_and_answers_its_process_id()
    {
        var jobs = new FakeJobsService();
        // The fake is registered as a singleton in a web host so the service resolves it and
        // answers its "job-1" id.
        await using var app = await TestApplication.StartWebAsync(_ => { }, services => services.AddSingleton<IAAUBackgroundJobsService>(jobs));

        var response = await app.Services.GetRequiredService<IExcelService>().ImportFromExcelAsync(new MemoryStream([1]));

        Assert.Equal("job-1", response.ProcessId);
        Assert.IsType<ExcelImportJobArgs>(jobs.Args);
    }
}
