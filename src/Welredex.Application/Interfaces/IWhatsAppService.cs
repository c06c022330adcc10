/*
 * Contract for sending WhatsApp text to one number, or a campaign's message to many customers.
 */
using Welredex.Domain.Entities;

namespace Welredex.Application.Interfaces;

public interface IWhatsAppService
{
    Task<bool> SendMessageAsync(string phoneNumber, string message, IntegrationSettings settings);
    Task SendBulkMessageAsync(MarketingCampaign campaign, IEnumerable<Customer> recipients);
}
