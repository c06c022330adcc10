using Microsoft.Extensions.DependencyInjection;
using Welredex.Application.Interfaces;
using Welredex.Application.Services;

namespace Welredex.Application;

public static class DependencyInjection
{
    public static IServiceCollection AddApplication(this IServiceCollection services, string settingsFilePath)
    {
        services.AddSingleton(new SettingsService(settingsFilePath));
        services.AddScoped<IdentityService>();
        services.AddScoped<InventoryService>();
        services.AddScoped<StocktakingService>();
        services.AddScoped<SaleService>();
        services.AddScoped<PurchaseService>();
        services.AddScoped<ExpenseService>();
        services.AddScoped<DrawerService>();
        services.AddScoped<ChequeService>();
        services.AddScoped<AccountingService>();
        services.AddScoped<AuditService>();
        services.AddScoped<ReportsService>();
        services.AddScoped<SalesAiService>();
        services.AddScoped<PromotionService>();
        services.AddScoped<LicensingService>();
        services.AddHttpClient<IIntegrationService, WooCommerceService>();
        services.AddHttpClient<IWhatsAppService, WhatsAppService>();
        return services;
    }
}
