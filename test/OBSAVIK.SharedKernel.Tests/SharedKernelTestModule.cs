/*
 * Hosts the shared kernel for tests. The module provides an in-memory Sqlite identity database and
 * the Excel service, and creates the schema when the application initializes. TestApplication
 * starts the module either as a plain ABP application or as a test web server, both reading the
 * shared Settings. The assembly attribute makes xUnit run test collections one at a time.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OBSAVIK.Contracts.Excels;
using OBSAVIK.Excels;
using Volo.Abp;
using Volo.Abp.Autofac;
using Volo.Abp.Identity.EntityFrameworkCore;
using Volo.Abp.Modularity;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBSAVIK;

/// <summary>
/// Empty type used only as the blob container argument of ExcelService.
/// </summary>
public class TestBlobContainer;

/// <summary>
/// The host side a test needs: an in-memory Sqlite identity database and the Excel service.
/// </summary>
[DependsOn(typeof(OBSAVIKSharedKernelModule))]
public class SharedKernelTestModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // An in-memory Sqlite database lasts only while a connection stays open, so one connection
        // is opened here and registered as a singleton. Every DbContext then shares that single
        // database for the application's lifetime.
        var connection = new SqliteConnection("DataSource=:memory:");
        connection.Open();
        context.Services.AddSingleton(connection);
        context.Services.AddDbContext<IdentityDbContext>(options => options.UseSqlite(connection));
        context.Services.AddTransient<IExcelService, ExcelService<TestBlobContainer>>();
    }

    public override void OnApplicationInitialization(ApplicationInitializationContext context)
    {
        using var scope = context.ServiceProvider.CreateScope();
        // Builds the schema from the model; this must run before any repository call, or queries
        // fail on missing tables.
        scope.ServiceProvider.GetRequiredService<IdentityDbContext>().Database.EnsureCreated();
    }
}

public static class TestApplication
{
    /// <summary>
    /// The static field is initialized once per process, so each test run gets its own blob folder
    /// under the temp path, and all applications in that run share it.
    /// </summary>
    public static readonly Dictionary<string, string?> Settings = new()
    {
        ["Abp:Telemetry:IsEnabled"] = "false",
        ["BlobStoring:FileSystem:BasePath"] = Path.Combine(Path.GetTempPath(), "obsavik-test-blobs", Guid.NewGuid().ToString("N"))
    };

    /// <summary>The ABP application of the test module, as a console host creates it.</summary>
    public static async Task<IAbpApplicationWithInternalServiceProvider> CreateAsync(Dictionary<string, string?>? settings = null)
    {
        var application = await AbpApplicationFactory.CreateAsync<SharedKernelTestModule>(options =>
        {
            options.UseAutofac();
            // A later in-memory source overrides keys from an earlier one, so caller settings win
            // over Settings.
            options.Services.ReplaceConfiguration(new ConfigurationBuilder().AddInMemoryCollection(Settings).AddInMemoryCollection(settings ?? []).Build());
        });
        await application.InitializeAsync();
        return application;
    }

    /// <summary>A test server with the test module, as a web host starts it, and its pipeline.</summary>
    public static async Task<WebApplication> StartWebAsync(Action<WebApplication> configurePipeline, Action<IServiceCollection>? configureServices = null)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Host.UseAutofac();
        builder.Configuration.AddInMemoryCollection(Settings);
        // Runs before the module's services are added, so the test's registrations, such as
        // controller parts, are already present.
        configureServices?.Invoke(builder.Services);
        var abpApplication = await builder.Services.AddApplicationAsync<SharedKernelTestModule>();
        var app = builder.Build();
        // The pipeline is configured before ABP initialization; initialization then creates the
        // schema, and only after that does the server start taking requests.
        configurePipeline(app);
        await abpApplication.InitializeAsync(app.Services);
        await app.StartAsync();
        return app;
    }
}
