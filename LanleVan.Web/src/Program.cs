/*
 * Builds the web host and registers the application and infrastructure services. It initialises
 * the database before serving, wraps every request so a DomainException becomes a JSON error, and
 * maps the sync, backup and local-edition endpoints.
 */
using LanleVan.Application;
using LanleVan.Domain.Common;
using LanleVan.Infrastructure;
using LanleVan.Infrastructure.Persistence;
using LanleVan.Web;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddApplication();
builder.Services.AddInfrastructure(builder.Configuration);

var app = builder.Build();

// Initialisation finishes before app.Run, so no request is served first; the stopping token lets a
// shutdown cancel it.
using (var scope = app.Services.CreateScope())
    await scope.ServiceProvider.GetRequiredService<DatabaseInitializer>().InitializeAsync(app.Lifetime.ApplicationStopping);

// A refused business rule answers with its status, code and message.
app.Use(async (context, next) =>
{
    try { await next(context); }
    catch (DomainException ex) when (!context.Response.HasStarted)
    {
        context.Response.StatusCode = ex.Status;
        await context.Response.WriteAsJsonAsync(new { code = ex.Code, message = ex.Message });
    }
});

// These are mapped after the middleware above, so their DomainExceptions pass through it.
app.MapSyncEndpoints();
app.MapBackupEndpoints();
app.MapLocalEditionEndpoints();

app.Run();
