using System.Text.Json;
using System.Text.Json.Serialization;
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;

namespace Welredex.Application.Services;

public class AuditService
{
    // The entities logged carry navigations that lead back to them.
    private static readonly JsonSerializerOptions _jsonOptions = new() { ReferenceHandler = ReferenceHandler.IgnoreCycles };
    private readonly IUnitOfWork _unitOfWork;
    private readonly IdentityService _identityService;

    public AuditService(IUnitOfWork unitOfWork, IdentityService identityService)
    {
        _unitOfWork = unitOfWork;
        _identityService = identityService;
    }

    public async Task LogActionAsync(string action, string entityName, string entityId, object? oldValues, object? newValues)
    {
        await _unitOfWork.Repository<AuditLog>().AddAsync(new AuditLog
        {
            Action = action,
            EntityName = entityName,
            EntityId = entityId,
            OldValues = oldValues == null ? null : JsonSerializer.Serialize(oldValues, _jsonOptions),
            NewValues = newValues == null ? null : JsonSerializer.Serialize(newValues, _jsonOptions),
            UserId = _identityService.CurrentUser?.Id,
            CreatedAt = DateTime.UtcNow
        });
        await _unitOfWork.SaveChangesAsync();
    }
}
