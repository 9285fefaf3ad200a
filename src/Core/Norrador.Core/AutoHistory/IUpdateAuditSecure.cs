/*
 * Marks an entity that carries the id of its last updating user.
 */
namespace Norrador.Core.AutoHistory;

public interface IUpdateAuditSecure
{
    Guid UpdateUserId { get; set; }
}
