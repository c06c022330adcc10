namespace Welredex.Domain.Entities;

public class IntegrationSettings : BaseEntity
{
    public string StoreUrl { get; set; } = string.Empty;
    public string ConsumerKey { get; set; } = string.Empty;
    public string ConsumerSecret { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public bool AutoSyncStock { get; set; }
    public string? WhatsAppApiUrl { get; set; }
    public string? WhatsAppToken { get; set; }
    public bool IsWhatsAppEnabled { get; set; }
}
