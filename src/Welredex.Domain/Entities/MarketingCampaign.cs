namespace Welredex.Domain.Entities;

public class MarketingCampaign : BaseEntity
{
    public string MessageTemplate { get; set; } = string.Empty;
    public CampaignStatus Status { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public int TotalRecipients { get; set; }
    public int SuccessCount { get; set; }
    public int ErrorCount { get; set; }
}
