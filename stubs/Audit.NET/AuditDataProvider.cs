// Stand-in for Audit.NET's Audit.Core.AuditDataProvider (Audit.NET is not served here): where events are stored.
namespace Audit.Core;

public abstract class AuditDataProvider
{
    public abstract object InsertEvent(AuditEvent auditEvent);

    public abstract Task<object> InsertEventAsync(AuditEvent auditEvent, CancellationToken cancellationToken = default);

    public abstract void ReplaceEvent(object eventId, AuditEvent auditEvent);

    public abstract Task ReplaceEventAsync(object eventId, AuditEvent auditEvent, CancellationToken cancellationToken = default);

    public abstract T GetEvent<T>(object eventId) where T : AuditEvent;

    public abstract Task<T> GetEventAsync<T>(object eventId, CancellationToken cancellationToken = default) where T : AuditEvent;
}
