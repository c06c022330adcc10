/*
 * Sends WhatsApp text messages through an HTTP API configured in IntegrationSettings.
 * SendMessageAsync posts one message and reports the outcome as a bool instead of throwing.
 * SendBulkMessageAsync loads the first settings row and walks a campaign's recipients, filling
 * each name into the template and calling SendMessageAsync. After every send it saves the
 * campaign's progress counters, then pauses before the next message.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Welredex.Application.Interfaces;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;
using Serilog;

namespace Welredex.Application.Services;

public class WhatsAppService : IWhatsAppService
{
    private readonly HttpClient _httpClient;
    private readonly IUnitOfWork _unitOfWork; 
    
    public WhatsAppService(HttpClient httpClient, IUnitOfWork unitOfWork)
    {
        _httpClient = httpClient;
        _unitOfWork = unitOfWork;
    }

    public async Task<bool> SendMessageAsync(string phoneNumber, string message, IntegrationSettings settings)
    {
        // A missing URL or token returns false before any request, so a bulk run counts each such
        // recipient as an error.
        if (string.IsNullOrEmpty(settings.WhatsAppApiUrl) || string.IsNullOrEmpty(settings.WhatsAppToken))
            return false;

        try
        {
            var payload = new
            {
                key = settings.WhatsAppToken,
                phone = phoneNumber,
                text = message
            };

            // Trailing slashes are trimmed so the base URL joins the path with exactly one slash.
            var url = settings.WhatsAppApiUrl.TrimEnd('/') + "/messages/chat";
            var json = JsonSerializer.Serialize(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            
            var response = await _httpClient.PostAsync(url, content);
            // A non-success status returns false without logging; only exceptions reach the log
            // below.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to send WhatsApp message to {Phone}", phoneNumber);
            return false;
        }
    }

    public async Task SendBulkMessageAsync(MarketingCampaign campaign, IEnumerable<Customer> recipients)
    {
        // Only the first settings row is used; if none exists or WhatsApp is disabled, the
        // campaign is left untouched.
        var settings = (await _unitOfWork.Repository<IntegrationSettings>().GetAllAsync()).FirstOrDefault();
        if (settings == null || !settings.IsWhatsAppEnabled) return;

        campaign.Status = CampaignStatus.Processing;
        campaign.StartedAt = DateTime.Now;
        campaign.TotalRecipients = recipients.Count();
        _unitOfWork.Repository<MarketingCampaign>().Update(campaign);
        await _unitOfWork.SaveChangesAsync();

        // The upper bound of Next is exclusive, so each pause lasts 30 to 60 whole seconds,
        // including one after the last recipient.
        var random = new Random();

        foreach (var customer in recipients)
        {
            // Recipients without a phone count as neither success nor error, so the two counts can
            // sum to less than TotalRecipients.
            if (string.IsNullOrEmpty(customer.Phone)) continue;

            // Replace variables
            var msg = campaign.MessageTemplate.Replace("{Name}", customer.Name);

            var success = await SendMessageAsync(customer.Phone, msg, settings);

            if (success)
                campaign.SuccessCount++;
            else
                campaign.ErrorCount++;

            // Saving after each message keeps the stored counts current while the run is still
            // going.
            _unitOfWork.Repository<MarketingCampaign>().Update(campaign);
            await _unitOfWork.SaveChangesAsync();

            // Throttling: Wait 30-60 seconds, so that the number is not banned
            await Task.Delay(TimeSpan.FromSeconds(random.Next(30, 61)));
        }

        // The campaign is marked Completed after the loop regardless of how many sends failed.
        campaign.Status = CampaignStatus.Completed;
        campaign.CompletedAt = DateTime.Now;
        _unitOfWork.Repository<MarketingCampaign>().Update(campaign);
        await _unitOfWork.SaveChangesAsync();
    }
}
