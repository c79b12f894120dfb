// The one short example: an ASP.NET Core host of the shared kernel. It seeds a Sqlite database with an
// organization-unit tree and one user, issues tokens with the obsavik_password grant, and serves the
// organization-unit API with response caching and invalidation headers.
using Microsoft.EntityFrameworkCore;
using OBSAVIK;
using OBSAVIK.AspNetCore.Middlewares;
using OBSAVIK.Contracts.Excels;
using OBSAVIK.Contracts.Identity;
using OBSAVIK.Excels;
using OBSAVIK.Identity.Domain;
using OBSAVIK.Identity.HttpApi;
using OpenIddict.Server;
using OpenIddict.Validation.AspNetCore;
using Volo.Abp;
using Volo.Abp.Autofac;
using Volo.Abp.Identity;
using Volo.Abp.Identity.EntityFrameworkCore;
using Volo.Abp.Modularity;

var builder = WebApplication.CreateBuilder(args);
// Autofac has to be the container before AddApplicationAsync runs, since ABP builds its method
// interceptors, such as the one that caches CacheResponse results, on it.
builder.Host.UseAutofac();
// Runs ConfigureServices of ExampleModule and of the modules it depends on; the returned
// application is started by InitializeAsync once the host is built.
var abpApplication = await builder.Services.AddApplicationAsync<ExampleModule>();
var app = builder.Build();
// Middlewares run in the order added: authentication comes first, so the two middlewares after it
// and the controllers see the user taken from the bearer token.
app.UseAuthentication();
app.UseMiddleware<CacheInvalidationMiddleware>();
app.UseMiddleware<OBSAVIKRetryPolicyUnitOfWorkMiddleware>();
app.MapControllers();
// Runs the modules' OnApplicationInitializationAsync, which here seeds the database, before
// RunAsync starts taking requests.
await abpApplication.InitializeAsync(app.Services);
await app.RunAsync();

[DependsOn(typeof(OBSAVIKSharedKernelModule))]
public class ExampleModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddDbContext<IdentityDbContext>(options => options.UseSqlite("Data Source=example.db"));
        context.Services.AddTransient<IExcelService, ExcelService<ExampleFilesContainer>>();
        // Ephemeral keys live only in memory, so tokens issued before a restart no longer validate
        // after it; passthrough hands token requests on to the application's own endpoint, and
        // plain HTTP is allowed.
        context.Services.AddOpenIddict()
            .AddServer(options => options
                .SetTokenEndpointUris("connect/token")
                .AcceptAnonymousClients()
                .EnableDegradedMode()
                // No client is registered (degraded mode, no OpenIddict stores): every client may ask for a token.
                .AddEventHandler<OpenIddictServerEvents.ValidateTokenRequestContext>(handler => handler.UseInlineHandler(_ => default))
                .AddEphemeralEncryptionKey()
                .AddEphemeralSigningKey()
                .UseAspNetCore()
                .EnableTokenEndpointPassthrough()
                .DisableTransportSecurityRequirement())
            .AddValidation(options =>
            {
                // The validation side takes its keys and settings from the server registered in
                // this same process instead of fetching them over the network.
                options.UseLocalServer();
                options.UseAspNetCore();
            });
        context.Services.AddAuthentication(OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme);
    }

    public override async Task OnApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        using var scope = context.ServiceProvider.CreateScope();
        // EnsureCreatedAsync returns false when the database already exists, so seeding runs only
        // on the first start and never duplicates the units or the user.
        if (!await scope.ServiceProvider.GetRequiredService<IdentityDbContext>().Database.EnsureCreatedAsync())
        {
            return;
        }

        var units = scope.ServiceProvider.GetRequiredService<IOrganizationUnitRepository>();
        // Codes are dotted five-digit paths, a child's code being its parent's plus one segment:
        // Head Office holds North and South Branch, and South Depot sits under South Branch.
        var headOffice = await units.InsertAsync(new OrganizationUnit(Guid.NewGuid(), "Head Office") { Code = "00001" });
        await units.InsertAsync(new OrganizationUnit(Guid.NewGuid(), "North Branch", headOffice.Id) { Code = "00001.00001" });
        var south = await units.InsertAsync(new OrganizationUnit(Guid.NewGuid(), "South Branch", headOffice.Id) { Code = "00001.00002" });
        await units.InsertAsync(new OrganizationUnit(Guid.NewGuid(), "South Depot", south.Id) { Code = "00001.00002.00001" });

        // The cast throws InvalidCastException unless the registered IdentityUserManager is the
        // extended manager, whose CreateAsync takes the DTO with unit ids.
        var userManager = (ExtendedIdentityUserManager)scope.ServiceProvider.GetRequiredService<IdentityUserManager>();
        await userManager.CreateAsync(new IdentityUserCreateDto
        {
            UserName = "alice",
            Email = "alice@example.com",
            Password = "1q2w3E*",
            IsActive = true,
            EmailConfirmed = true,
            OrganizationUnitIds = [headOffice.Id]
        });
    }
}

public class ExampleFilesContainer;

public class OrganizationUnitController(ICustomOrganizationUnitAppService service)
    : OrganizationUnitControllerExtended<GetFilteredOrganizationUnitInput>(service);
