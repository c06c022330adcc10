/*
 * Registers the infrastructure services with the dependency injection container for an
 * application. The database provider is PostgreSQL or SQLite, chosen by a flag. The database
 * context, unit of work, repositories and import/export services get one instance per scope. The
 * print and barcode services are singletons.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Welredex.Domain.Interfaces;
using Welredex.Infrastructure.Persistence;
using Welredex.Infrastructure.Repositories;
using Welredex.Infrastructure.Services;

namespace Welredex.Infrastructure;

using Welredex.Infrastructure.Hardware;

public static class DependencyInjection
{
    /// <summary>
    /// The connectionString is handed unchanged to whichever provider isPostgres selects.
    /// </summary>
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, string connectionString, bool isPostgres = true)
    {
        // This lambda runs when the options are built, not at registration. With optionsLifetime
        // Scoped that happens in each scope, so the process-wide Npgsql switch is set before the
        // first PostgreSQL context is used.
        services.AddDbContext<WelredexDbContext>(options =>
        {
            if (isPostgres)
            {
                // The screens save local times (DateTime.Now): keep them as they are, as SQLite does.
                AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
                options.UseNpgsql(connectionString);
            }
            else
                options.UseSqlite(connectionString);
        }, contextLifetime: ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);

        services.AddScoped<IUnitOfWork, UnitOfWork>();
        // An open generic registration, so any IRepository<T> resolves to Repository<T> for that
        // T.
        services.AddScoped(typeof(IRepository<>), typeof(Repository<>));
        services.AddScoped<Welredex.Application.Interfaces.IExportService, Welredex.Infrastructure.Services.ExportService>();
        services.AddScoped<Welredex.Domain.Interfaces.IImportExportService<Welredex.Domain.Entities.Product>, Welredex.Infrastructure.Services.ProductImportExportService>();
        services.AddScoped<Welredex.Application.Interfaces.ILegacyImportService, Welredex.Infrastructure.Services.LegacyImportService>();

        // One instance of each is shared by every scope for the app's lifetime, so they must not
        // keep a scoped service such as the context or unit of work.
        services.AddSingleton<IPrintService, ThermalPrinterService>();
        services.AddSingleton<IBarcodeScanner, KeyboardBarcodeScanner>();

        return services;
    }
}
