// Stand-in for Audit.NET's scope options configurator (Audit.NET is not served here): what AuditScope.CreateAsync is told.
using Newtonsoft.Json.Linq;

namespace Audit.Core;

public class AuditScopeConfigurator
{
    internal AuditEvent Event { get; } = new();

    internal Func<object>? TargetGetter { get; private set; }

    internal AuditDataProvider? Provider { get; private set; }

    public AuditScopeConfigurator EventType(string eventType)
    {
        Event.EventType = eventType;

        return this;
    }

    public AuditScopeConfigurator Target(Func<object> targetGetter)
    {
        TargetGetter = targetGetter;

        return this;
    }

    public AuditScopeConfigurator ExtraFields(object extraFields)
    {
        foreach (var field in JObject.FromObject(extraFields))
        {
            Event.CustomFields[field.Key] = field.Value!;
        }

        return this;
    }

    public AuditScopeConfigurator DataProvider(AuditDataProvider dataProvider)
    {
        Provider = dataProvider;

        return this;
    }

    /// <summary>
    /// The policy is ignored in this stub, which always saves on dispose; in Audit.NET the policy
    /// sets when the event is saved.
    /// </summary>
    public AuditScopeConfigurator CreationPolicy(EventCreationPolicy creationPolicy)
    {
        return this;
    }
}
