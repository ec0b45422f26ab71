/*
 * Builds the web host. ABP's module tree, rooted at SparePartHttpApiHostModule, is registered with
 * the host's configuration, initialized once the request pipeline is set, and shut down when the
 * host stops.
 */
using Jalrinix.SparePart;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

var builder = WebApplication.CreateBuilder(args);
var application = await builder.Services.AddApplicationAsync<SparePartHttpApiHostModule>(options =>
    options.Services.ReplaceConfiguration(builder.Configuration));

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
await application.InitializeAsync(app.Services);
app.Lifetime.ApplicationStopping.Register(() => application.ShutdownAsync().GetAwaiter().GetResult());
await app.RunAsync();

public partial class Program
{
}
