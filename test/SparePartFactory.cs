using System.Net.Http.Headers;
using DataPipeline.Application.Contracts.Users;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.Security.Claims;
using Volo.Abp.Uow;

namespace Jalrinix.SparePart;

/// <summary>
/// The host, started with its modules on an in-memory SQLite database of its own (kept alive by one open
/// connection), its workers not started, so that a test runs them when it wants.
/// </summary>
public class SparePartFactory : WebApplicationFactory<Program>
{
    public static readonly Guid AdminId = Guid.Parse("3f2b8c1e-0000-4000-8000-000000000001");
    public static readonly Guid KeeperId = Guid.Parse("3f2b8c1e-0000-4000-8000-000000000002");
    /// <summary>The settings' one user in a tenant.</summary>
    public static readonly Guid TenantUserId = Guid.Parse("3f2b8c1e-0000-4000-8000-000000000004");

    private readonly SqliteConnection _keepAlive;
    private readonly string _connectionString = $"Data Source=file:sparepart-{Guid.NewGuid():N}?mode=memory&cache=shared";

    public SparePartFactory()
    {
        _keepAlive = new SqliteConnection(_connectionString);
        _keepAlive.Open();
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Default", _connectionString);
        builder.UseSetting("Abp:Telemetry:IsEnabled", "false");
        builder.ConfigureTestServices(services => services.Configure<AbpBackgroundWorkerOptions>(o => o.IsEnabled = false));
    }

    public HttpClient ClientFor(Guid? userId)
    {
        var client = CreateClient();
        if (userId != null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", userId.ToString());
        return client;
    }

    /// <summary>Runs the action in a scope and unit of work of its own, as the given user, and saves it.</summary>
    public async Task<T> RunAsync<T>(Func<IServiceProvider, Task<T>> action, Guid? userId = null)
    {
        using var scope = Services.CreateScope();
        var sp = scope.ServiceProvider;
        var principal = await sp.GetRequiredService<SettingsUserAppService>().FindPrincipalAsync(userId ?? AdminId);
        using (sp.GetRequiredService<HttpContextCurrentPrincipalAccessor>().Change(principal))
        using (var uow = sp.GetRequiredService<IUnitOfWorkManager>().Begin(sp))
        {
            var result = await action(sp);
            await uow.CompleteAsync();
            return result;
        }
    }

    public Task RunAsync(Func<IServiceProvider, Task> action, Guid? userId = null)
        => RunAsync<bool>(async sp => { await action(sp); return true; }, userId);

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing) _keepAlive.Dispose();
    }
}
