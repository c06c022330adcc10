namespace Welredex.Domain.Entities;

public enum CampaignStatus
{
    Pending,
    Processing,
    Completed
}
