/*
 * Declares the extra audit fields: entity id, user id and external id.
 */
namespace Norrador.Core.AutoHistory;

public interface IAuditExternalBase
{
    string? EntityId { get; set; }

    Guid UserId { get; set; }

    string? ExternalId { get; set; }
}
